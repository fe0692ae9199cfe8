/*
 * Streams one clip through its track's processing. Each 512-frame stereo block read from the
 * source gets the clip-edge fade and the EffectsProcessor, then passes through the
 * LivePluginChain. Read then hands out the result in whatever whole-frame amounts it is asked for.
 * The first LatencySamples frames after the first Read or a Reset are dropped to offset the
 * chain's delay. Once the clip's frames run out, silent blocks keep going through the chain, and
 * every request is filled in full.
 */
using NAudio.Wave;
namespace Valvalin;
public sealed class TrackPluginProvider : ISampleProvider,IDisposable
{
    private readonly AudioTrack track;private readonly LivePluginChain chain;private ISampleProvider source;
    private EffectsProcessor effects;
    private readonly float[] buffer=new float[1024];
    /// <summary>
    /// at is the next unread frame in buffer, available the processed frames left, and skip the
    /// latency frames still to drop; sourceLeft counts clip frames still to read, and sourceFrame
    /// is the clip-relative frame the fade uses.
    /// </summary>
    private int at,available,skip;private long sourceLeft,sourceFrame;private bool prepared;
    private readonly double rate;
    public WaveFormat WaveFormat=>source.WaveFormat;
    public TrackPluginProvider(AudioTrack value,ISampleProvider input,double localSeek,Session session)
    {
        track=value;source=input;rate=48000;effects=new EffectsProcessor(track.Effects);
        var options=track.Plugins.Copy();options.Bpm=session.Bpm;options.TempoMap=session.TempoMap.ToList();options.StartSeconds=track.Position+localSeek;
        options.AutomationOriginSeconds=track.Position;
        chain=new LivePluginChain(options,true);
        // Frame math uses a fixed 48,000 frames per second.
        sourceFrame=(long)Math.Round(localSeek*rate);
        sourceLeft=Math.Max(0,(long)Math.Round(track.Duration*rate)-sourceFrame);
    }
    public void Reset(ISampleProvider input,double localSeek)
    {
        source=input;effects=new EffectsProcessor(track.Effects);sourceFrame=(long)Math.Round(localSeek*rate);
        sourceLeft=Math.Max(0,(long)Math.Round(track.Duration*rate)-sourceFrame);
        // Reset clears pending output and marks the chain prepared, so Read does not call Prepare
        // again.
        chain.Seek(track.Position+localSeek);at=available=0;skip=chain.LatencySamples;prepared=true;
    }
    public int Read(float[] samples,int offset,int count)
    {
        if(count%2!=0)throw new ArgumentException("Read whole stereo frames.");
        if(!prepared){chain.Prepare();skip=chain.LatencySamples;prepared=true;}
        int written=0;
        while(written<count)
        {
            if(available==0)
            {   Array.Clear(buffer);int inputNeeded=(int)Math.Min(512,sourceLeft)*2;
                int read=inputNeeded>0?source.Read(buffer,0,inputNeeded):0;sourceLeft-=read/2;
                // A short read marks the source finished for good; later blocks stay zeroed.
                if(read<inputNeeded)sourceLeft=0;
                double fadeFrames=track.FadeSeconds*rate,clipFrames=track.Duration*rate;
                for(int i=0;i<1024;i+=2)
                {   float envelope=(float)(fadeFrames<=0?1:Math.Clamp(Math.Min(sourceFrame,clipFrames-sourceFrame)/fadeFrames,0,1));
                    float left=buffer[i]*envelope,right=buffer[i+1]*envelope;
                    effects.Process(ref left,ref right);buffer[i]=left;buffer[i+1]=right;
                    sourceFrame++;
                }
                chain.Process(buffer,512,null);at=0;available=512;
                int trimmed=Math.Min(skip,available);skip-=trimmed;at+=trimmed;available-=trimmed;
                if(available==0)continue;
            }
            int copy=Math.Min(available*2,count-written);Array.Copy(buffer,at*2,samples,offset+written,copy);
            written+=copy;at+=copy/2;available-=copy/2;
        }
        return written;
    }
    public void Dispose()=>chain.Dispose();
}
