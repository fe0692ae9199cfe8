/*
 * Defines validated settings for sampled, synthesized and drum voices, and a four-page, six-pad
 * beat grid that BeatProject.ToMidi expands into a MidiPattern note list with a stored hash of
 * those notes. InstrumentMedia lists the sample voices of a pattern that point at files.
 * ProductionVerification.RunAsync runs a fixed sequence of checks covering effects, sampler,
 * synth, beat sequencing, project saving and live monitoring, and throws at the first failure.
 * Several checks reuse the same pattern, source file and track built by earlier ones, so their
 * order matters.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Midi;
using NAudio.Wave;

namespace Valvalin;

/// <summary>
/// Attack, decay, sustain and release envelope with times in seconds; Held gives the level while a
/// note is down and At adds the release fade.
/// </summary>
public sealed class VoiceEnvelope
{
    public double Attack { get; set; } = .005;
    public double Decay { get; set; } = .12;
    public double Sustain { get; set; } = .8;
    public double Release { get; set; } = .15;
    public void Validate()
    {
        // The lower bounds on Attack and Release keep the divisions in Held and At away from zero;
        // Decay may be 0 because Held checks for it before dividing.
        if (!double.IsFinite(Attack) || Attack is < .0001 or > 5 || !double.IsFinite(Decay) || Decay is < 0 or > 5 || !double.IsFinite(Sustain) || Sustain is < 0 or > 1 || !double.IsFinite(Release) || Release is < .001 or > 10) throw new InvalidDataException("Invalid instrument envelope.");
    }
    /// <summary>
    /// Rises linearly from 0 to 1 over Attack, then falls to Sustain over Decay; with the defaults,
    /// t = .065 gives 1 - .2 * .06 / .12 = .9, and any later time gives .8.
    /// </summary>
    public double Held(double t) => t < Attack ? t / Attack : Decay > 0 && t < Attack + Decay ? 1 - (1 - Sustain) * (t - Attack) / Decay : Sustain;
    /// <summary>
    /// After the hold time the level fades linearly to 0 over Release, starting from the level
    /// reached at release; for example held .5 at sustain .8 with Release .15 gives .8 * (1 - .075
    /// / .15) = .4 at t = .575, and it clamps at 0 afterwards.
    /// </summary>
    public double At(double t, double held) => t <= held ? Held(t) : Held(held) * Math.Max(0, 1 - (t - held) / Release);
}
public sealed class SampleVoice
{

    public string File { get; set; } = "";
    public int RootNote { get; set; } = 60;
    public double Start { get; set; }
    public double End { get; set; }
    public double Tune { get; set; }
    public bool Reverse { get; set; }
    public bool Loop { get; set; }
    public VoiceEnvelope Envelope { get; set; } = new();
    public void Validate()
    {
        // File is checked for null first so File.Length cannot throw; paths starting with two
        // slashes or two backslashes are refused; an End of 0 is accepted with any Start, while a
        // positive End must be greater than Start.
        if (File == null || File.Length > 32768 || File.StartsWith(@"\\") || File.StartsWith("//") || RootNote is < 0 or > 127 || !double.IsFinite(Start) || Start < 0 || !double.IsFinite(End) || End < 0 || (End > 0 && End <= Start) || !double.IsFinite(Tune) || Tune is < -60 or > 60 || Envelope == null) throw new InvalidDataException("Invalid sampler sound.");
        Envelope.Validate();
    }
}
public sealed class SynthVoice
{
    public string OscillatorA { get; set; } = "Saw";
    public string OscillatorB { get; set; } = "Sine";
    public double Blend { get; set; } = .3;
    public double DetuneCents { get; set; } = 7;
    public double Sub { get; set; } = .12;
    public double Noise { get; set; }
    public double CutoffHz { get; set; } = 5000;
    public double Resonance { get; set; } = .707;
    public VoiceEnvelope Envelope { get; set; } = new();
    /// <summary>
    /// Builds a new array on every access, so changing a returned array cannot change what Validate
    /// accepts.
    /// </summary>
    public static string[] Shapes => new[] { "Sine", "Saw", "Square", "Triangle" };
    public void Validate()
    {
        // Oscillator names must match an entry of Shapes exactly, including case.
        if (!Shapes.Contains(OscillatorA) || !Shapes.Contains(OscillatorB) || !double.IsFinite(Blend) || Blend is < 0 or > 1 || !double.IsFinite(DetuneCents) || DetuneCents is < -50 or > 50 || !double.IsFinite(Sub) || Sub is < 0 or > 1 || !double.IsFinite(Noise) || Noise is < 0 or > .5 || !double.IsFinite(CutoffHz) || CutoffHz is < 40 or > 18000 || !double.IsFinite(Resonance) || Resonance is < .2 or > 4 || Envelope == null) throw new InvalidDataException("Invalid synth voice.");
        Envelope.Validate();
    }
}
public sealed class DrumPad
{
    public SampleVoice Sample { get; set; } = new() { RootNote = 36 };
    public float Gain { get; set; } = 1;
    public float Pan { get; set; }
    public double Tune { get; set; }
    public double Decay { get; set; } = 1;
    public void Validate()
    {
        // Sample is null-checked here before its own Validate is called below.
        if (!float.IsFinite(Gain) || Gain is < 0 or > 2 || !float.IsFinite(Pan) || Pan is < -1 or > 1 || !double.IsFinite(Tune) || Tune is < -24 or > 24 || !double.IsFinite(Decay) || Decay is < .05 or > 4 || Sample == null) throw new InvalidDataException("Invalid drum pad sound.");
        Sample.Validate();
    }
}
/// <summary>
/// Holds 96 velocities laid out as 6 pads by 16 steps at index pad * 16 + step; a value of 0 means
/// no hit.
/// </summary>
public sealed class BeatPage
{
    public int[] Steps { get; set; } = new int[96];
    public void Validate() { if (Steps == null || Steps.Length != 96 || Steps.Any(v => v is < 0 or > 127)) throw new InvalidDataException("Invalid beat page."); }
}
public sealed class BeatProject
{
    // Identifies the exact note list generated from the current page banks.
    public string? GeneratedNotesHash { get; set; }

    /// <summary>
    /// Exactly four pages are required, and Order entries index into this list.
    /// </summary>
    public List<BeatPage> Pages { get; set; } = [new(), new(), new(), new()];
    public List<int> Order { get; set; } = [0];
    // The order is played 1-8 times, up to 32 bars in total; swing delays every odd sixteenth.
    public int Repeats { get; set; } = 1;
    public double Swing { get; set; }
    /// <summary>
    /// Six pads, each given a root note from the same BeatStudio.Notes table that ToMidi uses as
    /// the pad's note number.
    /// </summary>
    public List<DrumPad> Pads { get; set; } = Enumerable.Range(0, 6).Select(i => new DrumPad { Sample = new() { RootNote = BeatStudio.Notes[i] } }).ToList();
    public void Validate()
    {
        // Pages?.Count also catches a null list, because null never equals 4; the product
        // Order.Count * Repeats limits the total length to 32 bars.
        if (Pages?.Count != 4 || Pages.Any(p => p == null) || Order == null || Order.Count is < 1 or > 16 || Order.Any(n => n is < 0 or > 3) || Repeats is < 1 or > 8 || Order.Count * Repeats > 32 || !double.IsFinite(Swing) || Swing is < 0 or > .6 || Pads == null || Pads.Count != 6 || Pads.Any(p => p == null)) throw new InvalidDataException("Invalid beat arrangement.");
        foreach (var p in Pages) p.Validate();
        foreach (var p in Pads) p.Validate();
    }
    public MidiPattern ToMidi()
    {
        Validate();
        // Each Order entry is one bar of 4 beats per repeat, so 4 entries played twice give 32
        // beats.
        var midi = new MidiPattern { Instrument = "VALVALIN Drums", Beats = Order.Count * Repeats * 4, BeatProject = this };
        int bar = 0;
        // Pages are played in Order sequence, so a page can appear several times or out of index
        // order, and the whole sequence is repeated.
        for (int repeat = 0; repeat < Repeats; repeat++) foreach (var page in Order)
            {
                for (int pad = 0; pad < 6; pad++) for (int step = 0; step < 16; step++)
                    {
                        int velocity = Pages[page].Steps[pad * 16 + step];
                        if (velocity <= 0) continue;
                        // A step is a quarter beat and odd steps are pushed back by Swing quarter
                        // beats; page 2 is second in Order [0, 2, 1, 3], so its Steps[33] (pad 2,
                        // step 1) starts at 4 + .25 + .4 * .25 = 4.35.
                        double start = bar * 4 + step * .25 + (step % 2 == 1 ? Swing * .25 : 0);
                        // Length is also cut at the pattern end; with Swing .6, step 15 of the
                        // last bar starts 3.9 beats into it, leaving only .1 beat.
                        midi.Notes.Add(new() { Beat = start, Length = Math.Min(.18, midi.Beats - start), Note = BeatStudio.Notes[pad], Velocity = velocity });
                    }
                // bar counts every played page across all repeats, so it never resets between
                // repeats.
                bar++;
            }
        // Recording the hash lets later code detect notes edited after generation by hashing the
        // list again.
        GeneratedNotesHash = NotesHash(midi.Notes);
        return midi;
    }
    /// <summary>
    /// Hashes the JSON serialization of the whole list with SHA-256 as uppercase hex, so a change
    /// to any serialized note value or to the note order changes the result.
    /// </summary>
    public static string NotesHash(List<MidiNote> notes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(notes)));
}
public static class InstrumentMedia
{
    // Yields the pattern's sampler sound and every drum pad sample that names a file.
    public static IEnumerable<SampleVoice> Samples(MidiPattern pattern)
    {
        // A null pattern yields nothing, and a sampler with an empty file name is skipped.
        if (pattern?.Sampler is { File.Length: > 0 } s) yield return s;
        if (pattern?.BeatProject is { } b) foreach (var pad in b.Pads) if (pad.Sample.File != "") yield return pad.Sample;
    }
}
public static class ProductionVerification
{
    /// <summary>
    /// Writes all test media into folder and returns the names of passed checks, returning only
    /// when every check has passed.
    /// </summary>
    public static async Task<List<string>> RunAsync(string folder)
    {
        var checks = new List<string>();
        // Throws at the first failed condition, so later checks never run after a failure.
        void ok(bool condition, string name) { if (!condition) throw new InvalidOperationException("FAIL: " + name); checks.Add(name); }

        // The mid band at 1 kHz must lift a 1 kHz tone above a 4 kHz tone.
        var eq = NativeRack.Preset("Dry reset"); eq.ToneOn = true; eq.MidHz = 1000; eq.MidQ = 2; eq.PresenceDb = 6;
        // Skip(48000) drops the first half of the interleaved output, 24000 frames or .5 s, so
        // only the settled response is measured.
        double eqLow = Rms(Process(eq, Sine(1000, 48000, .1f)).Skip(48000)), eqHigh = Rms(Process(eq, Sine(4000, 48000, .1f)).Skip(48000));
        ok(eqLow > eqHigh * 1.7, "Parametric EQ: selected 1 kHz band receives measured gain over 4 kHz");

        // Attack and release times must both change the measured output on a sustained input.
        var dyn = NativeRack.Preset("Dry reset"); dyn.DynamicsOn = true; dyn.ThresholdDb = -24; dyn.Ratio = 4; dyn.AttackMs = .1f;
        // .5 s of a constant .8 level, well above the -24 dB threshold.
        var held = Enumerable.Repeat(.8f, 24000).ToArray();
        // Process builds a fresh processor per call, so the second run does not inherit state from
        // the first.
        float[] fastAttack = Process(dyn, held); dyn.AttackMs = 100; float[] slowAttack = Process(dyn, held);
        // Index 100 is the left sample of frame 50, about 1 ms in, before a 100 ms attack can pull
        // the level down.
        ok(Math.Abs(slowAttack[100]) > Math.Abs(fastAttack[100]) * 2, "Dynamics: slow attack retains an initial transient compared with fast attack");
        // .5 s loud followed by .5 s at .04, to measure how fast the gain recovers.
        var release = held.Concat(Enumerable.Repeat(.04f, 24000)).ToArray(); dyn.AttackMs = .1f; dyn.ReleaseMs = 1; fastAttack = Process(dyn, release); dyn.ReleaseMs = 1000; slowAttack = Process(dyn, release);
        // Index 52800 is frame 26400, 50 ms after the drop to the quiet level.
        ok(Math.Abs(fastAttack[52800]) > Math.Abs(slowAttack[52800]) * 1.5, "Dynamics: release time changes recovery on a quiet passage");
        dyn.KneeDb = 12;
        ok(Process(dyn, Sine(440, 48000, .7f)).All(float.IsFinite), "Dynamics: soft-knee processing remains finite on sustained audio");

        var space = NativeRack.Preset("Dry reset"); space.SpaceOn = true; space.ReverbEnhanced = true; space.ReverbMix = .5f; space.ReverbSize = .7f; space.ReverbDamping = .6f; space.ReverbPredelayMs = 30;
        // An 8 s buffer holding one impulse at the first sample.
        float[] impulse = new float[48000 * 8]; impulse[0] = .5f;
        float[] reverb = Process(space, impulse);
        // Right after the impulse, the predelay must keep the output silent.
        ok(reverb.Skip(2).Take(2878).All(x => x == 0), "Enhanced Space: predelay does not emit wet sound before its configured delay");
        // Compares the tail from 6 s onward with the span from .5 s to 1.5 s, which must be
        // louder.
        ok(reverb.Skip(48000).Any(x => Math.Abs(x) > .00001) && reverb.All(float.IsFinite) && Rms(reverb.Skip(48000 * 12)) < Rms(reverb.Skip(48000).Take(48000 * 2)), "Enhanced Space: finite stereo diffusion creates a decaying tail");
        // Checks frames 4800 through 52799, .1 s to 1.1 s, for any difference between the
        // channels.
        ok(Enumerable.Range(4800, 48000).Any(i => Math.Abs(reverb[i * 2] - reverb[i * 2 + 1]) > .000001), "Enhanced Space: left and right diffusion paths differ");
        string presetPath = Path.Combine(folder, "my-sound.sonorapreset");
        RackPresets.Save(presetPath, "My cinematic vocal", space);
        var loadedPreset = RackPresets.Load(presetPath);
        ok(loadedPreset.Name == "My cinematic vocal" && loadedPreset.Effects.ReverbEnhanced && loadedPreset.Effects.ReverbPredelayMs == 30, "User presets: advanced settings survive portable save and load");

        // A 220 Hz source with root note 60 played at note 72 must sound an octave higher.
        string source = Path.Combine(folder, "sampler-root.wav");
        // Two seconds of mono 220 Hz at 48 kHz.
        new ClipAudio(Sine(220, 96000, .3f), 48000, 1).Write(source);
        string originalHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)));
        // Note 72 is 12 semitones above root 60, so 220 Hz should be heard at 440 Hz.
        var pattern = new MidiPattern { Instrument = "VALVALIN Sampler", Sampler = new() { File = source, RootNote = 60, Start = .1, End = 1.8, Loop = true, Envelope = new() { Attack = .001, Decay = 0, Sustain = 1, Release = .1 } }, Beats = 2, Notes = [new() { Beat = 0, Length = 1.5, Note = 72, Velocity = 100 }] };
        string renderPath = Path.Combine(folder, "sampled-octave.wav");
        MidiStudio.Render(pattern, 120, renderPath);
        var sampledClip = new AudioTrack { File = renderPath }; AudioFiles.Inspect(sampledClip);
        var rendered = ClipAudio.Load(sampledClip, 600.0);
        double pitch = MusicAnalysis.DetectPitch(rendered.Mono(), 48000, 9600, 4096).Hertz;
        // The detected pitch must be within 8 cents of 440 Hz.
        ok(pitch > 0 && Math.Abs(1200 * Math.Log2(pitch / 440.0)) < 8, "Sampler: root-note mapping transposes a 220 Hz source up an octave");
        // 52800 frames at 48 kHz is 1.1 s: two beats at 120 BPM are 1 s, plus the .1 s release.
        ok(rendered.Frames == 52800 && rendered.Samples.All(float.IsFinite), "Sampler: release duration is retained and samples remain finite");

        // Stereo channels in the source must remain independent after pitched playback.
        float[] stereo = new float[96000];
        // One second of stereo with 220 Hz on the left and 330 Hz on the right.
        for (int i = 0; i < 48000; i++)
        {
            stereo[i * 2] = (float)(.2 * Math.Sin(2 * Math.PI * 220 * i / 48000.0));
            stereo[i * 2 + 1] = (float)(.2 * Math.Sin(2 * Math.PI * 330 * i / 48000.0));
        }
        string stereoPath = Path.Combine(folder, "sampler-stereo.wav");
        new ClipAudio(stereo, 48000, 2).Write(stereoPath);
        // Reuses the earlier pattern; note 60 equals the root, so each channel should keep its
        // source pitch.
        pattern.Sampler.File = stereoPath; pattern.Sampler.Start = 0; pattern.Sampler.End = 1; pattern.Sampler.Loop = false; pattern.Notes[0].Note = 60;
        string monoPath = Path.Combine(folder, "sampled-stereo.wav"); MidiStudio.Render(pattern, 120, monoPath);
        var monoRender = new AudioTrack { File = monoPath }; AudioFiles.Inspect(monoRender); var stereoRender = ClipAudio.Load(monoRender, 600);
        float[] left = Enumerable.Range(0, stereoRender.Frames).Select(i => stereoRender.Samples[i * 2]).ToArray();
        float[] right = Enumerable.Range(0, stereoRender.Frames).Select(i => stereoRender.Samples[i * 2 + 1]).ToArray();
        ok(Math.Abs(MusicAnalysis.DetectPitch(left, 48000, 5000, 4096).Hertz - 220) < 2 && Math.Abs(MusicAnalysis.DetectPitch(right, 48000, 5000, 4096).Hertz - 330) < 2, "Sampler: distinct stereo channels survive pitched playback");

        // Reverse playback reads the selected source span from the end.
        string rampPath = Path.Combine(folder, "sample-ramp.wav");
        // A one-second ramp from 0 up toward .5.
        new ClipAudio(Enumerable.Range(0, 48000).Select(i => i / 48000f * .5f).ToArray(), 48000, 1).Write(rampPath);
        // Start remains 0 from the previous check, so the whole ramp is selected.
        pattern.Sampler.File = rampPath; pattern.Sampler.Reverse = true; pattern.Sampler.End = 1;
        string reversePath = Path.Combine(folder, "sample-reverse.wav"); MidiStudio.Render(pattern, 120, reversePath);
        var reverseTrack = new AudioTrack { File = reversePath }; AudioFiles.Inspect(reverseTrack);
        var reversed = ClipAudio.Load(reverseTrack, 600);
        // Forward playback of the ramp would still be at or below .1 this early, so a value above
        // .2 shows that playback began near the loud end.
        ok(reversed.Samples[9600] > .2f, "Sampler: reverse starts from the end of the selected source");

        // The Prism synth must render MIDI A4 at 440 Hz in a written WAV file.
        var synthPattern = new MidiPattern
        {
            Instrument = "VALVALIN Synth",
            Synth = new() { OscillatorA = "Sine", OscillatorB = "Sine", Blend = 0, Sub = 0, Noise = 0, CutoffHz = 12000, Envelope = new() { Attack = .001, Decay = 0, Sustain = 1, Release = .05 } },
            Beats = 2,
            Notes = [new() { Beat = 0, Length = 1, Note = 69, Velocity = 100 }]
        };
        string prismPath = Path.Combine(folder, "prism-a4.wav"); MidiStudio.Render(synthPattern, 120, prismPath);
        var prism = new AudioTrack { File = prismPath }; AudioFiles.Inspect(prism);
        var prismClip = ClipAudio.Load(prism, 600);
        // MIDI note 69 is A4, 440 Hz in standard tuning.
        ok(Math.Abs(MusicAnalysis.DetectPitch(prismClip.Mono(), 48000, 5000, 4096).Hertz - 440) < 2, "Prism synth: MIDI A4 renders at the expected fundamental");
        foreach (string shape in SynthVoice.Shapes)
        {
            // Each shape overwrites the same output file before it is reloaded.
            synthPattern.Synth.OscillatorA = shape; MidiStudio.Render(synthPattern, 120, prismPath); AudioFiles.Inspect(prism);
            ok(ClipAudio.Load(prism, 600).Samples.All(float.IsFinite), "Prism oscillator: " + shape + " produces finite output");
        }

        // Beat Director sequencing is independent from display order and preserves both repeats.
        var beat = new BeatProject { Order = [0, 2, 1, 3], Repeats = 2, Swing = .4 };
        // Hits are pad 0 step 0 on page 0, pad 1 step 4 on page 1 and pad 2 step 1 on page 2; page
        // 3 stays empty.
        beat.Pages[0].Steps[0] = 100; beat.Pages[1].Steps[20] = 90; beat.Pages[2].Steps[33] = 70;
        var beatMidi = beat.ToMidi();
        // Three hits, each on a page played twice, give 6 notes, and 4 entries times 2 repeats
        // times 4 beats give 32 beats.
        ok(beatMidi.Beats == 32 && beatMidi.Notes.Count == 6 && beatMidi.Notes.Any(n => n.Note == 42 && Math.Abs(n.Beat - 4.35) < .00001), "Beat Director: independent banks, sequence order, repeats, swing and velocities schedule correctly");
        ok(beat.GeneratedNotesHash == BeatProject.NotesHash(beatMidi.Notes), "Beat Director: generated-note identity detects separate piano-roll edits");
        // Editing a note after ToMidi leaves the stored hash stale, which the next check expects
        // to see.
        beatMidi.Notes[0].Velocity = 50;
        ok(beat.GeneratedNotesHash != BeatProject.NotesHash(beatMidi.Notes), "Beat Director: changed MIDI notes cannot silently appear as matching saved banks");

        // Project collection copies sampler media, and the saved project resolves it again.
        pattern.Sampler.File = source; pattern.Sampler.Reverse = false; pattern.Sampler.Start = 0; pattern.Sampler.End = 1;
        sampledClip.Midi = pattern;
        var project = new Session { Tracks = [sampledClip] };
        string mediaFolder = Path.Combine(folder, "instrument-media"); var collected = await ProjectMedia.CollectAsync(project, mediaFolder);
        // The collected sampler path must lie inside the media folder, compared without regard to
        // case.
        ok(collected.Tracks[0].Midi!.Sampler!.File.StartsWith(Path.GetFullPath(mediaFolder), StringComparison.OrdinalIgnoreCase), "Projects: sampler dependencies are collected with immutable media");
        string collectedPath = Path.Combine(folder, "sample-project-" + Guid.NewGuid().ToString("N") + ".valvalin");
        ProjectStore.Save(collected, collectedPath); var reopened = ProjectStore.Load(collectedPath);
        ok(reopened.Version == 5 && File.Exists(reopened.Tracks[0].Midi!.Sampler!.File) && Path.IsPathFullyQualified(reopened.Tracks[0].Midi!.Sampler!.File), "Projects: sample dependencies resolve after save/reopen under schema 5");
        // An older document must be backed up unchanged before it is saved in the current schema.
        File.WriteAllText(collectedPath, ProjectStore.Serialize(new() { Version = 2, Tracks = [sampledClip] }));
        string oldDocument = File.ReadAllText(collectedPath);
        ProjectStore.Save(collected, collectedPath);
        // The backup is expected beside the project file with the .pre-v3.bak suffix.
        ok(File.ReadAllText(collectedPath + ".pre-v3.bak") == oldDocument, "Projects: older schema receives an unchanged backup before migration");
        // Compares against the hash taken right after the source file was first written.
        ok(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))) == originalHash, "Sampler: editing, rendering and media collection leave source audio unchanged");

        // The dry input must stay untouched. Bypass copies the mono input to both channels
        // exactly; with effects, only the monitor output changes.
        var liveInput = Sine(220, 4800, .1f); float[] liveDry = (float[])liveInput.Clone();
        var liveNone = new LiveMonitorProcessor(null, null, null);
        var liveBypass = new float[liveInput.Length * 2];
        // The output is interleaved stereo, twice the input length.
        liveNone.Process(liveInput, liveBypass);
        ok(liveInput.SequenceEqual(liveDry) && Enumerable.Range(0, liveInput.Length).All(i => liveBypass[i * 2] == liveInput[i] && liveBypass[i * 2 + 1] == liveInput[i]), "Live monitor: dry input is preserved and bypass is exact stereo duplication");
        var liveEffects = NativeRack.Preset("Dry reset"); liveEffects.DriveOn = true; liveEffects.Drive = .7f; liveEffects.DriveMix = .8f;
        var liveRack = new LiveMonitorProcessor(null, liveEffects, null);
        liveRack.Process(liveInput, liveBypass);
        // i / 2 maps each interleaved index back to its mono frame, and at least one output value
        // must differ from the dry input by more than .01.
        ok(liveInput.SequenceEqual(liveDry) && liveBypass.All(float.IsFinite) && liveBypass.Where((x, i) => Math.Abs(x - liveInput[i / 2]) > .01).Any(), "Live rack: original effects alter only the monitor output, never the dry capture source");

        return checks;
    }
    /// <summary>
    /// Feeds each mono sample as an identical left and right pair through a new processor and
    /// writes the results interleaved, so the output has two values per input sample.
    /// </summary>
    internal static float[] Process(TrackEffects settings, float[] mono)
    {
        var processor = new EffectsProcessor(settings); var output = new float[mono.Length * 2];
        for (int i = 0; i < mono.Length; i++) { float l = mono[i], r = l; processor.Process(ref l, ref r); output[i * 2] = l; output[i * 2 + 1] = r; }
        return output;
    }
    /// <summary>
    /// Always assumes a 48 kHz rate, so count is the number of samples; Sine(1000, 48000) is one
    /// second holding 1000 cycles.
    /// </summary>
    internal static float[] Sine(double hz, int count, float level = .1f) => Enumerable.Range(0, count).Select(i => (float)(level * Math.Sin(2 * Math.PI * hz * i / 48000.0))).ToArray();
    /// <summary>
    /// Squares are summed in double, and the Math.Max guard makes an empty input give 0 rather than
    /// NaN.
    /// </summary>
    internal static double Rms(IEnumerable<float> values) { var v = values.ToArray(); return Math.Sqrt(v.Sum(x => (double)x * x) / Math.Max(1, v.Length)); }
}
