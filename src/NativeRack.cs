/*
 * Holds the rack's preset table and module descriptions, and a smoke check that feeds a synthetic
 * stereo tone through EffectsProcessor and related studio code. Presets and module controls refer
 * to TrackEffects members; Modules links each control to a property name and range, and each
 * module to its on/off flag. The verification asserts exact bypass, audible and finite effect
 * output, defaults for older JSON, deterministic drum rendering, serialization and mixer playback.
 * It returns the names of passed checks in order and throws on the first failure.
 */
using System.Text.Json;

namespace Valvalin;

/// <summary>
/// Property names a TrackEffects member as a string; Minimum and Maximum bound its control, and
/// Unit is an optional display suffix.
/// </summary>
public sealed record RackControl(string Property, string Label, float Minimum, float Maximum, string Unit = "");
/// <summary>
/// Bypass is the name of the TrackEffects boolean that switches the whole module on or off.
/// </summary>
public sealed record RackModule(string Name, string Bypass, string Description, RackControl[] Controls);

/// <summary>Original rack presets, modules and their bypass-safe controls.</summary>
public static class NativeRack
{
    /// <summary>
    /// The JSON round trip gives a deep copy, so editing the result never changes the source; only
    /// members the serializer writes and reads survive.
    /// </summary>
    public static TrackEffects Copy(TrackEffects effects) => JsonSerializer.Deserialize<TrackEffects>(JsonSerializer.Serialize(effects))!;
    /// <summary>
    /// Every name here has a matching case in Preset, and each access allocates a new array.
    /// </summary>
    public static string[] Presets => new[] { "Clean vocal","Forward vocal","Wide hook","Dream space","Punchy drums","Dry reset" };
    /// <summary>
    /// Fields a preset does not set keep the TrackEffects defaults; any name outside the list
    /// throws InvalidDataException.
    /// </summary>
    public static TrackEffects Preset(string name) => name switch
    {
        "Clean vocal" => new TrackEffects { Enabled=true, HighPassHz=80, PresenceDb=1, Ratio=3, ThresholdDb=-18, GateDb=-65, DeEss=.3f, ReverbMix=.04f, AttackMs=10, ReleaseMs=120, KneeDb=6 },
        "Forward vocal" => new TrackEffects { Enabled=true, HighPassHz=90, PresenceDb=2, AirDb=1, Ratio=4, ThresholdDb=-22, MakeupDb=3, DeEss=.45f, Drive=.18f, DriveMix=.08f, DelayMix=.08f, DelayMs=125 },
        "Wide hook" => new TrackEffects { Enabled=true, HighPassHz=90, Ratio=2.5f, DeEss=.25f, ChorusMix=.28f, ChorusRate=.65f, ChorusDepthMs=4, StereoWidth=1.25f, ReverbMix=.12f },
        "Dream space" => new TrackEffects { Enabled=true, HighPassHz=100, AirDb=2, ChorusMix=.22f, ChorusRate=.3f, DelayMix=.25f, DelayMs=375, ReverbMix=.3f, ReverbEnhanced=true, ReverbSize=.8f, ReverbDamping=.55f, ReverbPredelayMs=28, OutputDb=-3 },
        "Punchy drums" => new TrackEffects { Enabled=true, HighPassHz=25, LowDb=2, PresenceDb=1, Ratio=3, ThresholdDb=-14, Drive=.25f, DriveMix=.12f, OutputDb=-2 },
        "Dry reset" => new TrackEffects { Enabled=true, HighPassHz=0, ToneOn=false, DynamicsOn=false, DeEssOn=false, EchoOn=false, SpaceOn=false, DriveOn=false, ChorusOn=false, WidthOn=false },
        _ => throw new InvalidDataException("Unknown VALVALIN rack preset."),
    };
    /// <summary>
    /// Property and Bypass are plain strings, so renaming a TrackEffects member is not caught at
    /// compile time.
    /// </summary>
    public static readonly RackModule[] Modules = new[]
    {
        new RackModule("TONE / EQ", "ToneOn", "Remove rumble. Add body, presence and air with adjustable shelves and a parametric presence band.", new RackControl[]{ new("HighPassHz","Rumble cut",0,300,"Hz"), new("LowHz","Body frequency",40,800,"Hz"), new("LowDb","Body gain",-12,12,"dB"), new("MidHz","Presence frequency",150,12000,"Hz"), new("MidQ","Presence bandwidth / Q",.1f,12), new("PresenceDb","Presence gain",-12,12,"dB"), new("AirHz","Air frequency",3000,18000,"Hz"), new("AirDb","Air gain",-12,12,"dB") }),
        new RackModule("PULSE / DYNAMICS", "DynamicsOn", "Linked stereo compression and a soft gate. Makeup gain changes level; check your output peak.", new RackControl[]{ new("ThresholdDb","Threshold",-60,0,"dB"), new("Ratio","Ratio",1,12,":1"), new("GateDb","Gate threshold",-90,-20,"dB"), new("MakeupDb","Makeup gain",0,18,"dB"), new("AttackMs","Attack · 0 = original",0,200,"ms"), new("ReleaseMs","Release · 0 = original",0,2000,"ms"), new("KneeDb","Soft knee",0,24,"dB") }),
        new RackModule("SILK / DE-ESS", "DeEssOn", "Level-dependent attenuation of high-frequency sibilance. Audition consonants before applying.", new RackControl[]{ new("DeEss","Sibilance reduction",0,1), new("DeEssHz","Detector frequency",2500,14000,"Hz") }),
        new RackModule("ECHO / DELAY", "EchoOn", "A stereo feedback echo. Sync shortcuts use the current session BPM.", new RackControl[]{ new("DelayMs","Echo time",20,1000,"ms"), new("DelayMix","Echo send",0,.5f), new("DelayFeedback","Feedback",0,.85f) }),
        new RackModule("SPACE / REVERB", "SpaceOn", "Original ambience with optional diffused stereo space, damping and predelay.", new RackControl[]{ new("ReverbMix","Room send",0,.5f), new("ReverbSize","Room size",0,1), new("ReverbDamping","High-frequency damping",0,.95f), new("ReverbPredelayMs","Predelay",0,250,"ms") }),
        new RackModule("EMBER / DRIVE", "DriveOn", "Original soft saturation for warmth and harmonics. Parallel mix blends with the clean signal.", new RackControl[]{ new("Drive","Drive",0,1), new("DriveMix","Parallel saturation",0,1) }),
        new RackModule("ORBIT / CHORUS", "ChorusOn", "Two fractional modulated delays create stereo motion. Check mono compatibility.", new RackControl[]{ new("ChorusMix","Chorus mix",0,.7f), new("ChorusRate","Motion rate",.1f,5,"Hz"), new("ChorusDepthMs","Modulation depth",0,10,"ms") }),
        new RackModule("HORIZON / WIDTH", "WidthOn", "Mid/side stereo width. Zero folds to mono; one preserves width. Mono material needs Orbit to create stereo information.", new RackControl[]{ new("StereoWidth","Stereo width",0,2,"×") }),
    };
}

/// <summary>Smoke verification for the original bypass-safe rack and instrument path.</summary>
public static class NativeRackVerification
{
    /// <summary>
    /// The input is treated as interleaved stereo and must have an even length; processing runs
    /// frame by frame on a clone, so the caller's array is left unchanged.
    /// </summary>
    internal static float[] Run(TrackEffects settings, float[] input)
    {
        var processor = new EffectsProcessor(settings); var output = (float[])input.Clone();
        for (int f=0; f<output.Length; f+=2) processor.Process(ref output[f], ref output[f+1]);
        return output;
    }
    public static List<string> Run(string folder)
    {
        // Assert records a check's name only after it passes and stops the whole run at the first
        // failure.
        var checks = new List<string>(); void Assert(bool result,string name) { if(!result) throw new InvalidOperationException("FAIL: "+name); checks.Add(name); }
        // This builds 48000 stereo frames, 96000 floats: the left channel is 440 Hz at 0.3
        // amplitude and the right is 660 Hz at 0.2, both stepped with a 48000 divisor.
        var signal = new float[96000]; for(int i=0;i<48000;i++){ signal[i*2]=(float)(.3*Math.Sin(2*Math.PI*440*i/48000)); signal[i*2+1]=(float)(.2*Math.Sin(2*Math.PI*660*i/48000)); }
        var dry=NativeRack.Preset("Dry reset"); Assert(Run(dry,signal).SequenceEqual(signal),"Original rack: all modules bypass sample-exactly");
        // Wet set to 0 on a preset with several active effects must reproduce the input exactly,
        // not just approximately.
        var zero=NativeRack.Preset("Dream space"); zero.Wet=0; Assert(Run(zero,signal).SequenceEqual(signal),"Original rack: zero blend is sample-exact bypass");
        // More than 1000 of the 96000 samples must move by over 0.05. Turning DriveOn off again
        // must restore exact output while Drive and DriveMix keep their values.
        var drive=NativeRack.Preset("Dry reset"); drive.DriveOn=true; drive.Drive=.7f; drive.DriveMix=.8f; var driven=Run(drive,signal); Assert(driven.Where((x,i)=>Math.Abs(x-signal[i])>.05).Count()>1000 && driven.All(float.IsFinite),"Ember: saturation changes actual samples and stays finite"); drive.DriveOn=false; Assert(Run(drive,signal).SequenceEqual(signal),"Ember: module bypass removes saturation while retaining settings");
        var width=NativeRack.Preset("Dry reset"); width.WidthOn=true; width.StereoWidth=0; var mono=Run(width,signal); Assert(Enumerable.Range(0,48000).All(i=>mono[i*2]==mono[i*2+1]),"Horizon: width zero produces exact mono"); width.StereoWidth=1; Assert(Run(width,signal).SequenceEqual(signal),"Horizon: unity width preserves stereo samples");
        // The right channel is overwritten with the left, so any left/right difference after frame
        // 2000 must come from the chorus.
        var chorus=NativeRack.Preset("Dry reset"); chorus.ChorusOn=true; chorus.ChorusMix=.4f; chorus.ChorusDepthMs=6; var mono2=(float[])signal.Clone(); for(int i=0;i<48000;i++) mono2[i*2+1]=mono2[i*2]; var motion=Run(chorus,mono2); Assert(Enumerable.Range(2000,46000).Any(i=>Math.Abs(motion[i*2]-motion[i*2+1])>.005) && motion.All(float.IsFinite),"Orbit: modulated fractional delays create finite stereo motion from mono");
        foreach(var preset in NativeRack.Presets) Assert(Run(NativeRack.Preset(preset),signal).All(float.IsFinite),"Original rack preset: "+preset+" produces finite audio");
        // This JSON omits every module flag and the newer effect fields, so the assertions confirm
        // their defaults: modules on, full wet, unity width and zero drive and chorus mix.
        var legacy = JsonSerializer.Deserialize<TrackEffects>("{\"Enabled\":true,\"HighPassHz\":80,\"Ratio\":3}")!; Assert(legacy.ToneOn && legacy.DynamicsOn && legacy.Wet==1 && legacy.StereoWidth==1 && legacy.DriveMix==0 && legacy.ChorusMix==0,"Original rack: legacy projects retain enabled processors and neutral new effects");
        // A NaN chorus rate must make the EffectsProcessor constructor throw InvalidDataException
        // before any sample is processed.
        var bad=NativeRack.Preset("Clean vocal"); bad.ChorusRate=float.NaN; var badThrown=false; try{ new EffectsProcessor(bad);}catch(InvalidDataException){ badThrown=true;} Assert(badThrown,"Original rack: invalid modulation settings rejected before processing");
        // Three active cells in the 6 by 16 grid, with arguments 2 and .4, must produce six notes,
        // including note 42 at beat 0.35.
        var hats=new bool[6,16]; hats[0,0]=true; hats[1,4]=true; hats[2,1]=true; var pattern=BeatStudio.Pattern(hats,2,.4); Assert(pattern.Notes.Count==6 && pattern.Notes.Any(n=>n.Note==42 && Math.Abs(n.Beat-.35)<1e-8),"Beat Lab: repeats and swing schedule exact drum hits");
        // The pattern rendered at 120 BPM must load back at exactly 192000 frames, stay finite and
        // include a sample above 0.1.
        var drum=Path.Combine(folder,"valvalin-original-drums.wav"); MidiStudio.Render(pattern,120,drum); var drumTrack=new AudioTrack{File=drum}; AudioFiles.Inspect(drumTrack); var renderedDrums=ClipAudio.Load(drumTrack,600); Assert(renderedDrums.Frames==192000 && renderedDrums.Samples.All(float.IsFinite) && renderedDrums.Samples.Any(s=>Math.Abs(s)>.1),"Beat Lab: original drum synthesis produces exact-duration audible finite audio");
        // A second render of the same pattern must match the first byte for byte.
        var drum2=Path.Combine(folder,"valvalin-original-drums-again.wav"); MidiStudio.Render(pattern,120,drum2); Assert(File.ReadAllBytes(drum).SequenceEqual(File.ReadAllBytes(drum2)),"Beat Lab: repeat rendering is deterministic without external sample packs");
        // Each voice in BeatStudio.Notes is written into its own 48000-sample buffer and must be
        // audible and finite.
        foreach(var note in BeatStudio.Notes){ var buffer=new float[48000]; BeatStudio.AddHit(buffer,0,4800,note,100,note,0,1); Assert(buffer.Any(s=>Math.Abs(s)>.01) && buffer.All(float.IsFinite),"Beat Lab voice: "+note+" produces original percussion"); }
        drumTrack.Midi=pattern; drumTrack.Effects=NativeRack.Preset("Wide hook"); var session=new Session { Tracks=new List<AudioTrack> { drumTrack } };
        // ProjectStore.Clone must carry both the MIDI pattern and the Wide hook rack values over
        // unchanged.
        var copied=ProjectStore.Clone(session); Assert(copied.Tracks[0].Midi.Instrument=="VALVALIN Drums" && copied.Tracks[0].Effects.ChorusMix==.28f && copied.Tracks[0].Effects.StereoWidth==1.25f,"Projects: original drum notes and rack settings survive serialization");
        // The mixer is disposed when the method returns; the first 8192-sample read must return
        // data and contain at least one non-zero sample.
        var playback=new Session { Tracks=new List<AudioTrack> { drumTrack } }; using var mixer=new SessionMixer(playback,0,true); var rendered=new float[8192]; Assert(mixer.Read(rendered,0,rendered.Length)>0 && rendered.Any(x=>x!=0),"Playback/export: the original drum instrument flows through the real rack mixer");
        return checks;
    }
}
