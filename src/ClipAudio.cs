/*
 * Loads one clip's time window from its source file as interleaved float samples, and can fold it
 * to mono or write it out as a float WAV. Load checks length, channel count and clip bounds before
 * reading. It then seeks to SourceIn and reads Duration seconds of frames. A file that ends early
 * gives a shorter buffer instead of an error.
 */
using NAudio.Wave;
namespace Valvalin;
public sealed record ClipAudio(float[] Samples,int Rate,int Channels)
{
 public int Frames=>Samples.Length/Channels;public double Seconds=>(double)Frames/Rate;
 /// <summary>
 /// Each channel is divided by Channels before it is summed, so a stereo frame of 0.8 and 0.4
 /// becomes 0.6.
 /// </summary>
 public float[] Mono(){var output=new float[Frames];for(var i=0;i<Frames;i++)for(var c=0;c<Channels;c++)output[i]+=Samples[i*Channels+c]/Channels;return output;}
 public static ClipAudio Load(AudioTrack track,double maxSeconds=600)
 {
  if(track.Duration>maxSeconds)throw new InvalidOperationException($"Select a clip shorter than {maxSeconds/60:0} minutes for this offline operation.");
  using var reader=new AudioFileReader(track.File);if(reader.WaveFormat.Channels is <1 or >2)throw new InvalidDataException("Use mono or stereo audio.");
  // The 2 ms slack lets a SourceOut computed from rounded times sit just past the reader's
  // reported length.
  if(track.SourceIn<0||track.SourceOut>reader.TotalTime.TotalSeconds+.002)throw new InvalidDataException("Clip boundaries exceed the recorded source.");
  // The count is in samples, not frames: 2.5 s at 48000 Hz stereo gives 120000 frames, or 240000
  // samples. Checked arithmetic throws on overflow instead of wrapping.
  reader.CurrentTime=TimeSpan.FromSeconds(track.SourceIn);var count=checked((int)Math.Round(track.Duration*reader.WaveFormat.SampleRate)*reader.WaveFormat.Channels);var samples=new float[count];var read=0;
  while(read<count){var n=reader.Read(samples,read,Math.Min(65536,count-read));if(n==0)break;read+=n;}
  // Trims a partial last frame so Samples.Length stays a multiple of Channels, which Frames and
  // Mono depend on.
  if(read<count)Array.Resize(ref samples,read-(read%reader.WaveFormat.Channels));
  if(samples.Any(x=>!float.IsFinite(x)))throw new InvalidDataException("Audio contains invalid non-finite samples.");
  return new(samples,reader.WaveFormat.SampleRate,reader.WaveFormat.Channels);
 }
 public void Write(string path){using var writer=new WaveFileWriter(path,WaveFormat.CreateIeeeFloatWaveFormat(Rate,Channels));writer.WriteSamples(Samples,0,Samples.Length);}
}
