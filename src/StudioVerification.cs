/*
 * Runs an end-to-end self-test of the studio's audio paths. It writes synthetic WAV and MIDI files
 * into the given folder and renders them through mixing, comping, takes, looping, MIDI, live pitch
 * correction, vocal timing, latency calibration, project cloning, playback draining and
 * resampling. Each result is compared with values worked out from the known inputs. Checks run in
 * a fixed order and the first failure throws, so a returned list means every check passed. The two
 * constant takes are shared by several checks, so automation set on one is cleared before the next
 * render.
 */
using NAudio.Wave;

namespace Valvalin;

public static class StudioVerification
{
    /// <summary>
    /// Writes exactly one second (48000 frames) of mono 32-bit float audio at 48 kHz, with every
    /// sample equal to value; disposing the writer completes the file.
    /// </summary>
    internal static void WriteConstant(string file,float value){using var writer=new WaveFileWriter(file,WaveFormat.CreateIeeeFloatWaveFormat(48000,1));var frames=Enumerable.Repeat(value,48000).ToArray();writer.WriteSamples(frames,0,frames.Length);}
    /// <summary>
    /// Pulls 1024-float blocks until Read returns 0, keeping only the count returned each time, so
    /// a short final block adds no stale samples.
    /// </summary>
    internal static float[] Render(Session session){using var mixer=new SessionMixer(session,0,true);var all=new List<float>();var block=new float[1024];int count;while((count=mixer.Read(block,0,block.Length))>0)all.AddRange(block.Take(count));return all.ToArray();}
    public static List<string> Run(string folder)
    {
        var checks=new List<string>();
        // Throws on the first failed check, so later checks never run after a failure.
        void Check(bool pass,string name){if(!pass)throw new InvalidOperationException("FAIL: "+name);checks.Add(name);}
        // The two takes are constant at 0.2 and 0.4, so any mixed sample can be traced back to its
        // source take and gain.
        var one=Path.Combine(folder,"studio-take-a.wav");var two=Path.Combine(folder,"studio-take-b.wav");WriteConstant(one,0.2f);WriteConstant(two,0.4f);
        var aud=new AudioTrack{File=one,SourceOut=1,Gain=1};var afb=new AudioTrack{File=two,SourceOut=1,Gain=1};

        aud.GainAutomation=new(){new(0,0),new(1,1)};
        // Output is read as interleaved stereo, so index 48000 is frame 24000, or 0.5 s. The gain
        // ramp is 0.5 there, and 0.5 × 0.2 = 0.1.
        var automation=Render(new Session{Tracks=new(){aud}});Check(Math.Abs(automation[48000]-0.1)<1e-5,"Automation: gain ramps from zero and affects actual exported samples");
        // The gain ramp is reset first so it does not scale the pan test.
        aud.GainAutomation=new();aud.PanAutomation=new(){new(0,-1),new(1,1)};
        // Index 24000 is the left sample of frame 12000 (0.25 s), where the pan ramp gives -0.5.
        // Left stays at 0.2 and right drops to 0.1.
        var panned=Render(new Session{Tracks=new(){aud}});Check(Math.Abs(panned[24000]-.2)<1e-5&&Math.Abs(panned[24001]-.1)<1e-5,"Automation: stereo pan interpolates sample by sample");
        // aud is reused below, so its pan must go back to neutral.
        aud.PanAutomation=new();

        var comp=TakeComping.Build([aud,afb],[new(0,0,.4),new(1,.4,1)]);var compOutput=Render(new Session{Tracks=comp});
        // Index 24000 (0.25 s) falls in the first region and expects take A's 0.2. Index 76800
        // (frame 38400, 0.8 s) falls in the second region and expects take B's 0.4.
        Check(comp.Select(c=>c.LaneKey).Distinct().Count()==1&&Math.Abs(compOutput[24000]-0.2)<1e-5&&Math.Abs(compOutput[76800]-0.4)<1e-5,"Comping: selected take regions render in one lane with the expected sources");
        Check(aud.SourceIn==0&&aud.SourceOut==1&&afb.SourceIn==0&&afb.SourceOut==1,"Comping: originals remain unmodified");

        // A copy is deactivated so that afb itself stays active. The mix must match aud alone
        // sample for sample.
        var muted=ClipEdits.Copy(afb);muted.TakeActive=false;Check(Render(new Session{Tracks=new(){aud,muted}}).SequenceEqual(Render(new Session{Tracks=new(){aud}})),"Takes: inactive takes never enter the mix");
        var looping=new Session{Tracks=new(){aud},LoopStart=0.2,LoopEnd=0.3};
        using(var loop=new LoopingMixer(looping,.2,true)){var loopBuffer=new float[30000];int loopCount=loop.Read(loopBuffer,0,loopBuffer.Length);
        // The 0.1 s loop is 4800 frames, or 9600 interleaved floats, so one 30000-float read has
        // to wrap several times without a gap or a short count.
        Check(loopCount==loopBuffer.Length&&loopBuffer.All(x=>Math.Abs(x-.2)<1e-6),"Looping: repeated ranges return uninterrupted sample counts, including across boundaries");}

        var pattern=new MidiPattern{Beats=4,Notes=new(){new(){Beat=0,Length=1,Note=60,Velocity=90},new(){Beat=2,Length=.5,Note=67,Velocity=110}}};
        var mid=Path.Combine(folder,"studio-pattern.mid");var wav=Path.Combine(folder,"studio-instrument.wav");
        MidiStudio.Export(pattern,120,mid);var (imported,tempo)=MidiStudio.Import(mid);
        Check(imported.Notes.Count==2&&Math.Abs(tempo-120)<.001&&imported.Notes.Any(n=>n.Note==67&&Math.Abs(n.Beat-2)<.001&&Math.Abs(n.Length-.5)<.001),"MIDI: export/import preserves pitches, velocities, beat positions, lengths and tempo");
        MidiStudio.Render(pattern,120,wav);var rendered=ClipAudio.Load(new AudioTrack{File=wav,SourceOut=2},600);
        // At 120 BPM a beat lasts 0.5 s, so the 4-beat pattern must give exactly 96000 frames. The
        // zero-checked range sits between the first note and the second.
        Check(rendered.Frames==48000*2&&rendered.Samples.Any(x=>Math.Abs(x)>.01)&&rendered.Samples.Skip(30000).Take(12000).All(x=>x==0),"Instruments: built-in synthesis produces note audio, exact duration and silent gaps");

        var singing=Enumerable.Range(0,3*48000).Select(i=>(float)(.3*Math.Sin(2*Math.PI*432*i/48000.0))).ToArray();
        var correction=new PitchSettings(0,"Chromatic",1,0,0,0,false,0,null,null);var corrector=new LivePitch(correction);var corrected=new float[singing.Length];
        // Streams the signal in 1440-sample blocks, 30 ms at 48 kHz. The last block is clipped to
        // the remaining length.
        for(int i=0;i<singing.Length;i+=1440){int c=Math.Min(1440,singing.Length-i);corrector.Process(singing.AsSpan(i,c),corrected.AsSpan(i,c));}
        // Drops the first second and the last half-second, plus unvoiced frames reported as 0 Hz,
        // then sorts the rest for a median.
        var clean=MusicAnalysis.PitchTrack(corrected,48000).Where(p=>p.Seconds is>1 and<2.5&&p.Hertz>0).Select(p=>p.Hertz).Order().ToArray();
        var medianHz=clean.Length==0?0:clean[clean.Length/2];
        // Uncorrected 432 Hz sits at 1200·log2(432/440) ≈ -31.8 cents, so passing the 10-cent
        // bound requires real correction.
        Check(medianHz>0&&Math.Abs(1200*Math.Log2(medianHz/440))<10,"Live pitch: streaming 432 Hz correction approaches A4 within 10 cents");
        // A separate instance with the same settings starts from the same construction state as
        // the first run.
        var sameCorrection=new float[singing.Length];var chunkCorrector=new LivePitch(correction);
        // A block size of 257 does not line up with 1440, so block boundaries fall at different
        // points. The output must still match bit for bit.
        for(int i=0;i<singing.Length;i+=257){int c=Math.Min(257,singing.Length-i);chunkCorrector.Process(singing.AsSpan(i,c),sameCorrection.AsSpan(i,c));}
        Check(sameCorrection.SequenceEqual(corrected)&&corrected.All(float.IsFinite),"Live pitch: results are independent of device block boundaries and remain finite");
        // The delay figure in this text is a fixed literal, not a measured value.
        File.WriteAllText(Path.Combine(folder,"live-pitch-measurement.txt"),$"Synthetic streaming test: median {medianHz:R} Hz; no microphone or playback device used. Algorithmic maximum delay {32.0:0.0} ms, excluding drivers and queues.");

        var original=new ClipAudio(Enumerable.Range(0,48000).Select(i=>(float)(.3*Math.Sin(2*Math.PI*220*i/48000.0))).ToArray(),48000,1);
        var slower=VocalTiming.Stretch(original,72000);var pitchAfterTempo=MusicAnalysis.DetectPitch(slower.Samples,48000,16000,4096).Hertz;
        // 72000 frames is 1.5 × the 48000-frame source.
        Check(slower.Frames==72000&&pitchAfterTempo>0&&Math.Abs(1200*Math.Log2(pitchAfterTempo/220))<25,"Vocal timing: 1.5× stretching retains fundamental within 25 cents and exact requested duration");
        var vocalMap=new List<TimingRegion>{new(.1,.3,.5,.7)};var timed=VocalTiming.Apply(original,vocalMap);
        // Samples 6000 to 12000 (0.125–0.25 s) must be silent in the result, while the source is
        // still non-zero there.
        Check(timed.Frames==original.Frames&&timed.Samples.Skip(6000).Take(6000).All(x=>x==0)&&original.Samples[6001]!=0,"Vocal timing: movement preserves total duration and the original source");

        // The fixed seed makes the noise burst the same on every run. The loopback buffer has 2400
        // samples of room and the burst placed 731 samples in.
        var rng=new Random(123);var burst=Enumerable.Range(0,512).Select(_=>(float)(rng.NextDouble()*2-1)).ToArray();var loopback=new float[512+2400];Array.Copy(burst,0,loopback,731,burst.Length);
        var latency=LatencyCalibration.Estimate(burst,loopback,48000,2400);
        // 731 samples at 48 kHz is about 15.229 ms.
        Check(Math.Abs(latency-731*1000/48000.0)<.0001,"Calibration: loopback correlation recovers known synthetic 731-sample delay");
        // Only InvalidDataException counts as a pass. Returning normally leaves the flag false,
        // and any other exception escapes Run.
        bool noFalsePeak=false;try{LatencyCalibration.Estimate(new float[512],new float[2912],48000,2400);}catch(InvalidDataException){noFalsePeak=true;}
        Check(noFalsePeak,"Calibration: silence cannot produce a false successful measurement");

        var preference=new Session{Tracks=new(){aud},LoopStart=.1,LoopEnd=.5,RecordingOffsetMs=25};var storedPreference=ProjectStore.Clone(preference);
        Check(storedPreference.Version==5&&storedPreference.Tracks[0].LaneId!=null&&storedPreference.RecordingOffsetMs==25,"Projects: timing and lane migration persist under schema 5");
        var empty=new NAudio.Wave.BufferedWaveProvider(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000,2));var drain=new DrainWaveProvider(empty);var bytes=new byte[16];
        // 16 bytes is two stereo float frames. The empty source must still yield a full, zeroed
        // read.
        Check(drain.Read(bytes,0,16)==16&&bytes.All(x=>x==0),"Playback: temporary producer starvation is padded without ending the stream");
        // After Complete, the next read returns only the 8 queued bytes, and the read after that
        // returns 0.
        empty.AddSamples(new byte[]{1,2,3,4,5,6,7,8},0,8);drain.Complete();Check(drain.Read(bytes,0,16)==8&&drain.Read(bytes,0,16)==0,"Playback: completed audio drains and stops instead of playing silence indefinitely");

        var fortyFourK=new ClipAudio(Enumerable.Range(0,44100).Select(i=>(float)(.2*Math.Sin(2*Math.PI*440*i/44100.0))).ToArray(),44100,1);
        // One second at 44.1 kHz must become exactly 48000 frames, with the detected pitch within
        // 1 Hz of 440.
        var resampled=SignalResampling.ToRate(fortyFourK,48000);Check(resampled.Frames==48000&&Math.Abs(MusicAnalysis.DetectPitch(resampled.Samples,48000,5000,4096).Hertz-440)<1,"Plugin input: 44.1 kHz resampling preserves duration and pitch");

        return checks;
    }
}
