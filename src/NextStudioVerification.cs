/*
 * Runs end-to-end checks on tempo mapping, MIDI capture and audition, song starters, beat fitting,
 * VST3 inserts, project migration and, optionally, model-based features, and writes a JSON report
 * of every check that passed. It also defines an animated title element whose frame depends only
 * on its Seconds property, and a dialog that turns typed seconds,value lines into a list of
 * automation points. RunAsync writes all of its test media into the given folder, and the checks
 * run in order with the first failure aborting the run.
 */
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace Valvalin;

/// <summary>Functional release verification for tempo, MIDI, synchronized retiming and live plugin parameters.</summary>
public static class NextStudioVerification
{
    /// <summary>
    /// Checks run strictly in order; the local Assert throws on the first false condition, so later
    /// checks never run and no report is written. Only passing messages are collected for the JSON
    /// report. Setting models to false skips the local text model and stem separation checks.
    /// </summary>
    public static async Task RunAsync(string folder, string module, bool models = true)
    {
        // Every generated WAV, retimed clip, collected project and the final report are written
        // under this folder, so it must exist first.
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("FAIL: " + message);
            checks.Add(message);
        }

        var tempoSong = new Session { Bpm = 120, TempoMap = [new(8, 90), new(16, 150)] };
        // The sample beats cover the start, both tempo-change boundaries and points inside each
        // region, so a conversion error at any boundary breaks the round trip.
        foreach (var beat in new[] { 0, 4, 8, 10, 16, 22.5 })
            Assert(Math.Abs(SongTempo.Beat(tempoSong, SongTempo.Seconds(tempoSong, beat)) - beat) < 0.00000001, $"Tempo map beat/time round trip {beat}");
        // Beats 0–8 at 120 BPM take 8 × 0.5 = 4 s, and beats 8–16 at 90 BPM take 8 × 60/90 ≈ 5.333
        // s, giving 9.333 s in total.
        Assert(Math.Abs(SongTempo.Seconds(tempoSong, 16) - 9.33333333333333) < 0.00000001, "Tempo map integrates each tempo region");

        var capture = new MidiCapture(120); capture.Begin();
        // At 120 BPM one beat is 0.5 s. Key 60 is released at 0.4 s while the pedal is down, so it
        // must sound until the pedal lifts at 1.0 s, which is 2 beats.
        capture.Input(0, 0, 60, 100, true); capture.Pedal(.2, 0, true); capture.Input(.4, 0, 60, 0, false); capture.Pedal(1, 0, false);
        // Key 64 is still held when Stop is called at 1.6 s, so Stop has to close it: 1.6 − 1.1 =
        // 0.5 s, which is 1 beat.
        capture.Input(1.1, 0, 64, 80, true); var pattern = capture.Stop(1.6, "Glass Keys");
        Assert(pattern.Notes.Count == 2 && Math.Abs(pattern.Notes[0].Length - 2) < .001 && Math.Abs(pattern.Notes[1].Length - 1) < .001, "MIDI capture retains note velocity, sustain pedal and held notes at Stop");

        // No output device is involved: samples are pulled straight from the audition into an
        // array, which is why the check can run headless.
        var audition = new MidiAudition(); audition.NoteOn(60, 100); var rendered = new float[4800]; audition.Read(rendered, 0, rendered.Length);
        Assert(rendered.Any(v => Math.Abs(v) > .01) && rendered.All(float.IsFinite), "MIDI software audition produces finite audible samples without a device");
        // After Silence, every sample of the next read must be exactly zero, not just quiet.
        audition.Silence(); audition.Read(rendered, 0, rendered.Length); Assert(rendered.All(v => v == 0), "MIDI panic clears all audition voices");
        audition.Instrument = "Aurora Pad"; audition.NoteOn(60, 100);
        // The key is released while the pedal is down, and the buffer is long enough that the
        // final tenth can only be non-silent if the voice is being held.
        audition.Pedal(true); audition.NoteOff(60); var held = new float[48000]; audition.Read(held, 0, held.Length);
        Assert(held.Skip(held.Length - 4800).Any(v => Math.Abs(v) > .01), "Audition sustain pedal keeps released keys sounding");
        // Lifting the pedal must let the held voice die out within one more buffer of this length,
        // so its last tenth is exactly zero.
        audition.Pedal(false); audition.Read(held, 0, held.Length);
        Assert(held.Skip(held.Length - 4800).All(v => v == 0), "Audition pedal release drains held voices");

        var starter = SongStarter.Create(SongStarter.Styles[1], Path.Combine(folder, "starter"), 180, 0, true);
        Assert(starter.Tracks.Count >= 12 && starter.Markers.Select(m => m.Name).Contains("Chorus") && starter.Tracks.All(t => t.Midi?.Notes.Count > 0 && File.Exists(t.File)), "Song Starter creates real editable instrument clips and song-section markers");
        // Nothing is asserted here: the check is recorded only if cloning the project through
        // serialization does not throw.
        ProjectStore.Clone(starter); checks.Add("Starter project validates through schema 5 serialization");

        var mapped = Path.Combine(folder, "mapped-midi.wav");
        MidiStudio.Render(new MidiPattern { Beats = 4, Instrument = "Glass Keys", Notes = [new MidiNote { Beat = 0, Length = 1, Note = 60, Velocity = 90 }] }, 120, mapped);
        var originalRendered = AudioTrack(mapped).Duration;
        var fitSong = new Session { Bpm = 120, TempoMap = [new(2, 90)] };
        BeatWarp.FitInstrument(mapped, 120, 0, fitSong);
        // The new tempo point falls at beat 2, which is 1 s at 120 BPM, so the first second keeps
        // its length and the rest stretches by 120/90. For example, a 2 s render should become 1 +
        // 1 × 1.333 ≈ 2.333 s.
        Assert(Math.Abs(AudioTrack(mapped).Duration - (1 + (originalRendered - 1) * 120 / 90)) < .002, "New or edited MIDI audio is fitted to the song tempo map");

        var source = Path.Combine(folder, "tone.wav");
        // 96000 stereo frames at 48 kHz is 2 s of a 220 Hz sine. The right channel is 0.6 of the
        // left so that a channel swap or mixdown would change the file.
        var tone = new float[96000 * 2];
        for (int i = 0; i < tone.Length / 2; i++) { tone[i * 2] = (float)(0.2 * Math.Sin(i * 2 * Math.PI * 220 / 48000)); tone[i * 2 + 1] = tone[i * 2] * 0.6f; }
        new ClipAudio(tone, 48000, 2).Write(source);
        var track = AudioTrack(source);
        var retimeSong = new Session { Bpm = 120, TempoMap = [new(2, 60)] };
        // The 2 s clip is 4 beats at 120 BPM. Beats 0–2 keep 1 s, and beats 2–4 at 60 BPM take 2
        // s, so the fitted clip must last 3 s.
        var fitted = BeatWarp.Render(ClipAudio.Load(track, 600), BeatWarp.Uniform(ClipAudio.Load(track, 600), 120, 0, retimeSong), 0, retimeSong);
        Assert(Math.Abs(fitted.Seconds - 3) < .001, "Beat fitting follows a tempo change and preserves expected duration");
        var pitch = MusicAnalysis.DetectPitch(fitted.Mono(), fitted.Rate, 4800, 4096);
        // Stretching 2 s of audio to 3 s must keep the detected pitch near 220 Hz; resampling
        // alone would drop it to about 147 Hz.
        Assert(pitch.Hertz > 210 && pitch.Hertz < 230, "Time stretching retains a 220 Hz tone instead of transposing it");
        var before = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)));
        var retimed = BeatWarp.Retempo(new Session { Tracks = [track], Markers = [new() { Seconds = 1, Name = "Change" }] }, [new TempoPoint(2, 60)], folder, true);
        Assert(retimed.Version == 5 && retimed.Tracks[0].RetainedFiles.Contains(source) && Math.Abs(retimed.Tracks[0].Duration - 3) < .001, "Tempo edits create new media and retain source versions");
        // Media is collected into a separate folder before saving, so the reload also tests that
        // retained source files still resolve after collection.
        var retimedPath = Path.Combine(folder, "retimed.valvalin"); ProjectStore.Save(await ProjectMedia.CollectAsync(retimed, Path.Combine(folder, "collected")), retimedPath);
        var reloaded = ProjectStore.Load(retimedPath);
        Assert(reloaded.TempoMap.Count == 1 && reloaded.Tracks[0].RetainedFiles.All(File.Exists), "Collected project reload preserves tempo map and retained original media");
        Assert(before == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))), "Tempo editing leaves the original WAV byte-for-byte unchanged");

        // The buffer is interleaved stereo, so indices 2000 and 2001 are the left and right
        // samples of frame 1000. The file is 1 s long at 48 kHz.
        var impulse = new float[96000]; impulse[2000] = .8f; impulse[2001] = .4f;
        var plugin = Path.Combine(folder, "impulse.wav"); new ClipAudio(impulse, 48000, 2).Write(plugin);
        var wet = AudioTrack(plugin);
        wet.Plugins = new LivePluginSettings { TailSeconds = 0, Slots = [new LivePluginSlot { Module = module, Parameters = new() { [0] = .25, [2] = 1 } }] };
        var rendered2 = Render(new Session { Tracks = [wet] });
        // The expected samples are the inputs scaled by parameter 0 (0.8 × 0.25 = 0.2 and 0.4 ×
        // 0.25 = 0.1) at the same indices, which only holds if plugin latency is removed.
        Assert(rendered2.Length == impulse.Length && Math.Abs(rendered2[2000] - .2) < .000001 && Math.Abs(rendered2[2001] - .1) < .000001, "Track VST3 insert processes actual samples and compensates native latency");
        var dryTrack = AudioTrack(plugin); var parallel = Render(new Session { Tracks = [dryTrack, wet] });
        // The dry 0.8 plus the processed 0.2 sum to 1.0 only if both tracks land on the same
        // sample.
        Assert(Math.Abs(parallel[2000] - 1) < .000001, "Dry and plugin-processed tracks stay aligned in a parallel mix");
        var automated = AudioTrack(plugin);
        automated.Plugins = new LivePluginSettings { TailSeconds = 0, Slots = [new LivePluginSlot { Module = module, Parameters = new() { [0] = .25, [2] = 1 }, Automation = new() { [0] = [new AutomationPoint(0, .75), new AutomationPoint(1, .75)] } }] };
        // Automation holds parameter 0 at 0.75 for the whole clip and overrides the static 0.25,
        // so the output is 0.8 × 0.75 = 0.6.
        Assert(Math.Abs(Render(new Session { Tracks = [automated] })[2000] - .6) < .000001, "Track plugin parameter automation reaches the isolated processor");
        var loopSong = new Session { Tracks = [wet], LoopStart = 0, LoopEnd = .1 };
        using (var looping = new LoopingMixer(loopSong, 0, true))
        {
            var loop = new float[48000]; looping.Read(loop, 0, loop.Length);
            // The loop is 0.1 s, or 4800 stereo frames, which is 9600 floats. The impulse at 2000
            // must therefore reappear at 2000 + 9600 = 11600 after one loop seek.
            Assert(Math.Abs(loop[2000] - .2) < .000001 && Math.Abs(loop[11600] - .2) < .000001, "Loop seeks retain track workers and re-prime compensated insert audio");
        }

        // The session is serialized while claiming version 4 and then parsed back, so the parser's
        // migration path to version 5 is what gets tested.
        var migrated = ProjectStore.Parse(ProjectStore.Serialize(new Session { Version = 4, Tracks = [dryTrack] }));
        Assert(migrated.Version == 5 && migrated.Tracks[0].Plugins.Slots.Count == 0, "Version 4 project migration defaults to no new processing");

        // 9600 zero bytes stand in for silent input. The summary must still have 256 points, all
        // zero, rather than being empty or padded with other values.
        var analysis = new CaptureAnalyzer().Analyze(new byte[9600], 48000, false);
        Assert(analysis.Waveform.Length == 256 && analysis.Waveform.All(v => v == 0), "Recording Focus waveform comes from actual analyzed input, including silence");
        if (models)
        {
            var lyricDraft = await LocalSongCoach.DraftAsync("Write a short original two-line song chorus about city lights.", "Test song, C minor, 120 BPM", CancellationToken.None);
            // A real draft must be longer than a few characters and must not echo command-line
            // help or input delimiters.
            Assert(lyricDraft.Length > 15 && !lyricDraft.Contains("available commands:") && !lyricDraft.Contains("VALVALIN_INPUT_END_"), "Bundled local text model generates a draft without exposing CLI framing");

            var separationSource = Path.Combine(folder, "separation-source.wav");
            var multi = new float[44100 * 2];
            // A fixed seed keeps the drum noise, and therefore the stem hashes, the same on every
            // run.
            var rng = new Random(140);
            for (int i = 0; i < 44100; i++)
            {
                float melody = (float)(0.15 * Math.Sin(2 * Math.PI * 220 * i / 44100) + 0.08 * Math.Sin(2 * Math.PI * 440 * i / 44100));
                // A burst of noise lasting 300 samples starts every 11025 samples, giving four
                // drum hits in the 1 s signal.
                float drums = i % 11025 < 300 ? (float)(0.12 * (rng.NextDouble() * 2 - 1)) : 0;
                multi[i * 2] = melody + drums;
                // The left and right channels mix melody and drums in different proportions, so
                // the stems cannot be equal to simple copies of one channel.
                multi[i * 2 + 1] = melody * 0.6f - drums * 0.5f;
            }
            new ClipAudio(multi, 44100, 2).Write(separationSource);
            var stems = StemSeparation.Separate(AudioTrack(separationSource), folder);
            var summed = new float[multi.Length];
            var hashes = new List<string>();
            foreach (var stem in stems)
            {
                using var reader = new NAudio.Wave.AudioFileReader(stem);
                Assert(reader.WaveFormat.SampleRate == 44100 && reader.WaveFormat.Channels == 2 && Math.Abs(reader.TotalTime.TotalSeconds - 1.0) < .001, $"Model stem has correct format and duration: {Path.GetFileName(stem)}");
                var buffer = new float[summed.Length];
                int n = reader.Read(buffer, 0, buffer.Length);
                // Only the samples actually read are added, so a shorter stem leaves zeros and
                // fails the recombination check.
                for (int i = 0; i < n; i++) summed[i] += buffer[i];
                hashes.Add(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(stem))));
            }
            // This expects exactly four stems with pairwise different bytes; a duplicated stem
            // lowers the distinct count.
            Assert(hashes.Distinct().Count() == 4, "Four neural stem models produce distinct output signals");
            Assert(summed.Zip(multi, (a, b) => Math.Abs(a - b)).Max() < 0.0002, "Separated stems recombine to the input within numerical tolerance");
        }

        // The report records the number of checks and their messages, whether model checks ran,
        // and fixed flags written as false.
        File.WriteAllText(Path.Combine(folder, "next-studio-verification.json"), JsonSerializer.Serialize(new { version = "0.12.0", checkCount = checks.Count, checks, neural = models, olderPackages = false, twoThousandRelease = false, externalServices = false }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Gain is set to 1 so that rendered values equal the file's samples. Inspect fills in the
    /// track's file properties, such as the Duration read elsewhere.
    /// </summary>
    internal static AudioTrack AudioTrack(string path) { var t = new AudioTrack { File = path, Gain = 1 }; AudioFiles.Inspect(t); return t; }
    /// <summary>
    /// The mixer is read in 1024-float blocks until Read returns 0, and only the n valid values of
    /// each block are kept. The result is the whole mix as one array.
    /// </summary>
    internal static float[] Render(Session scene) { using var mix = new SessionMixer(scene, 0, true); var result = new List<float>(); var buffer = new float[1024]; for (int n; (n = mix.Read(buffer, 0, buffer.Length)) > 0;) result.AddRange(buffer.Take(n)); return result.ToArray(); }
}

/// <summary>Animated opening identity scene: aurora, stars and the Valvalin logotype.</summary>
public sealed class OpeningScene : System.Windows.FrameworkElement
{
    /// <summary>
    /// Rendering is a pure function of this value: OnRender clamps it to 0–4 s and derives every
    /// fade and offset from it, so the caller advances it and triggers redraws.
    /// </summary>
    public double Seconds { get; set; }

    public OpeningScene()
    {
        // The scene is decorative, so it never takes mouse input and draws nothing outside its
        // bounds.
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    private static double Ease(double value)
    {
        value = Math.Clamp(value, 0, 1);
        // This is a smoothstep curve on the clamped input, for example 0.25 → 0.156, 0.5 → 0.5 and
        // 1 → 1, so fades start and end with zero slope.
        return value * value * (3 - 2 * value);
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn until the element has been laid out with a usable size.
        if (w < 1 || h < 1) return;

        var seconds = Math.Clamp(Seconds, 0, 4);
        double reveal = Ease(seconds / 1.4);
        // A single sine arch from 0.25 s to 3.75 s that peaks at 2 s and drives the glow opacity
        // from 0.2 up to 0.55.
        double pulse = Math.Sin(Math.Clamp((seconds - 0.25) / 3.5, 0, 1) * Math.PI);

        dc.DrawRectangle(new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(2, 5, 13), System.Windows.Media.Color.FromRgb(14, 9, 30), 25), null, new(0, 0, w, h));

        var cyan = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 247, 227));
        var lilac = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(181, 148, 255));
        dc.PushOpacity(0.2 + pulse * 0.35);
        dc.DrawEllipse(new System.Windows.Media.RadialGradientBrush(System.Windows.Media.Color.FromArgb(130, 38, 184, 210), System.Windows.Media.Colors.Transparent), null, new(w * 0.42, h * 0.46), w * 0.45, h * 0.6);
        dc.DrawEllipse(new System.Windows.Media.RadialGradientBrush(System.Windows.Media.Color.FromArgb(150, 113, 65, 218), System.Windows.Media.Colors.Transparent), null, new(w * 0.68, h * 0.43), w * 0.4, h * 0.5);
        dc.Pop();

        for (int i = 0; i < 96; i++)
        {
            // i × 0.619 modulo 1 spreads the 96 stars over distances 0.25–1.25 without clustering,
            // and the fixed angle step places them on a spiral.
            double distance = 0.25 + ((i * 0.619) % 1.0);
            double angle = i * 2.399963;
            // Stars start at 40% of their final radius and move outward to 110% as reveal goes
            // from 0 to 1.
            double x = Math.Cos(angle) * w * 0.55 * distance * (0.4 + reveal * 0.7);
            double y = Math.Sin(angle) * h * 0.65 * distance * (0.4 + reveal * 0.7);
            double size = 0.5 + distance * 1.0;
            dc.PushOpacity((0.08 + distance * 0.38) * reveal);
            dc.DrawEllipse(i % 3 == 0 ? cyan : System.Windows.Media.Brushes.White, null, new(w * 0.5 + x, h * 0.5 + y), size, size);
            dc.Pop();
        }

        dc.PushOpacity(0.12 * reveal);
        for (int i = 0; i < 5; i++)
        {
            // Each ring pushes and pops its own rotation, so the transforms do not stack across
            // iterations.
            dc.PushTransform(new System.Windows.Media.RotateTransform(-25, w * 0.5, h * 0.5));
            dc.DrawEllipse(null, new(i % 2 == 0 ? cyan : lilac, i == 0 ? 2 : 1), new(w * 0.5, h * 0.5), w * (0.21 + i * 0.025), h * (0.20 + i * 0.02));
            dc.Pop();
        }
        dc.Pop();

        for (int row = 0; row < 16; row++)
        {
            var path = new System.Windows.Media.StreamGeometry();
            using (var c = path.Open())
            {
                c.BeginFigure(new(-50, h * 0.52), false, false);
                for (int i = 0; i <= 90; i++)
                {
                    double p = i / 90.0;
                    // sin² is zero at both ends, so every wave line flattens to mid-height at the
                    // edges and swings most in the middle.
                    double envelope = Math.Pow(Math.Sin(Math.PI * p), 2);
                    // Each row is slightly phase-shifted and has a larger amplitude, so the 16
                    // lines fan out. The seconds term makes them drift over time.
                    double y = h * 0.5 + Math.Sin(p * 12 - seconds * 0.55 + row * 0.055) * h * (0.025 + row * 0.004) * envelope * reveal;
                    c.LineTo(new(p * (w + 100) - 50, y), true, false);
                }
            }
            var brush = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(0, 72, 226, 226), System.Windows.Media.Color.FromArgb((byte)(70 + row * 6), 168, 113, 255), 0);
            dc.DrawGeometry(null, new(brush, row == 0 ? 2 : 1), path);
        }

        dc.PushOpacity(0.13 * reveal);
        for (int i = 0; i < 8; i++)
        {
            // The radius grows with seconds, so the flattened rings slowly widen while the
            // animation runs.
            double radius = (0.03 + i * 0.052 + seconds * 0.014) * w;
            dc.DrawEllipse(null, new(i % 2 == 0 ? cyan : lilac, 0.8), new(w * 0.5, h * 0.5), radius, radius * 0.39);
        }
        dc.Pop();

        // Font size follows width, but is kept between 58 and 148 so the logotype stays legible
        // and fits.
        var fontSize = Math.Clamp(w * 0.105, 58, 148);
        var typeface = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Light, System.Windows.FontStretches.Normal);
        double step = fontSize * 0.71;
        double total = step * 8;
        double logoY = h * 0.41;
        for (int i = 0; i < 8; i++)
        {
            // Letter i starts 0.5 + 0.11·i s in and takes 0.9 s, so the last letter settles at
            // about 2.17 s.
            double letter = Ease((seconds - 0.5 - i * 0.11) / 0.9);
            dc.PushOpacity(letter);
            var glyph = new System.Windows.Media.FormattedText("VALVALIN"[i].ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, typeface, fontSize, new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Colors.White, System.Windows.Media.Color.FromRgb((byte)(130 + i * 10), 220, 245), 45), System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The factor (i - 3.5) is symmetric around the middle of eight letters, so before they
            // settle they spread outward from the centre.
            double x = w * 0.5 - total * 0.5 + i * step + (1 - letter) * (i - 3.5) * 25;
            // The letter also starts 16 px lower and rises into place as it fades in.
            dc.DrawText(glyph, new(x, logoY + (1 - letter) * 16));
            dc.Pop();
        }

        DrawText(dc, "N O V A W O R K S   /   S O U N D   I N   M O T I O N", 11, h * 0.28, cyan, Ease((seconds - 0.2) / 0.8));
        DrawText(dc, "YOUR SOUND.  YOUR WORLD.", 13, h * 0.64, lilac, Ease((seconds - 1.7) / 0.8));
        DrawText(dc, "ENTER THE STUDIO", 10, h * 0.73, System.Windows.Media.Brushes.LightSlateGray, Ease((seconds - 2.4) / 0.6));

        // The black top and bottom bars start at 7.5% of the height and shrink to 45% of that as
        // the shutter opens.
        double shutter = Ease((seconds - 0.2) / 1.6);
        dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new(0, 0, w, h * 0.075 * (1 - shutter * 0.55)));
        dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new(0, h - h * 0.075 * (1 - shutter * 0.55), w, h * 0.075 * (1 - shutter * 0.55)));
    }

    private void DrawText(System.Windows.Media.DrawingContext dc, string value, double size, double y, System.Windows.Media.Brush color, double opacity)
    {
        dc.PushOpacity(opacity);
        var text = new System.Windows.Media.FormattedText(value, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), size, color, System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Text is centred horizontally from its measured width; only the vertical position comes
        // from the caller.
        dc.DrawText(text, new((ActualWidth - text.Width) / 2, y));
        dc.Pop();
    }
}

/// <summary>
/// The dialog's outcome is read from DialogResult and Points: Keep stores the parsed list, and
/// Remove stores an empty one.
/// </summary>
public sealed class PluginAutomationWindow : System.Windows.Window
{
    /// <summary>
    /// The list stays empty when the window is closed without a button, so callers must check
    /// DialogResult to tell cancel from Remove.
    /// </summary>
    public List<AutomationPoint> Points { get; private set; } = [];

    public PluginAutomationWindow(System.Windows.Window owner, string name, IReadOnlyList<AutomationPoint> points)
    {
        if (owner.IsLoaded) Owner = owner;
        // Merging the owner's resources gives the dialog the same styles the labels and buttons
        // expect.
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "MOTION / PLUGIN PARAMETER";
        Width = 720; Height = 570;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        var panel = new System.Windows.Controls.StackPanel { Margin = new(28) };
        panel.Children.Add(SoundDesignControls.Label("MOVE THE SOUND.", 29));
        panel.Children.Add(SoundDesignControls.Label(name, 17));
        panel.Children.Add(SoundDesignControls.Label("One seconds,value pair per line. Values run from 0 to 1 and interpolate between points. For track inserts, seconds are relative to the clip; master automation uses song seconds. Changes are applied at processing block boundaries (about 11 ms).", 13));
        // Points are written with the invariant culture so that the Keep handler parses them back
        // the same way whatever the system's number format.
        var editor = new System.Windows.Controls.TextBox { AcceptsReturn = true, Height = 180, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Text = string.Join("\n", points.Select(p => p.Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))) };
        panel.Children.Add(editor);
        var status = SoundDesignControls.Label("Example: 0,0.2 followed by 4,0.8. Close without Keep to cancel.", 12);
        panel.Children.Add(status);
        var buttons = new System.Windows.Controls.WrapPanel();
        var keep = new System.Windows.Controls.Button { Content = "Keep parameter movement" };
        keep.Click += (_, _) =>
        {
            try
            {
                // Empty lines are skipped, and trimming removes stray carriage returns. A line
                // without exactly one comma, or a number that fails to parse, throws into the
                // catch below.
                var parsed = editor.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => { var parts = line.Trim().Split(','); if (parts.Length != 2) throw new ArgumentException("Use seconds,value pairs."); return new AutomationPoint(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)); }).ToList();
                // Any exception from parsing or validation keeps the dialog open, leaves Points
                // unchanged and shows the message in the status label.
                Automation.Validate(parsed, 0, 1);
                Points = parsed;
                // Points is assigned before DialogResult, because setting DialogResult closes the
                // dialog.
                DialogResult = true;
            }
            catch (Exception error) { status.Text = error.Message; }
        };
        buttons.Children.Add(keep);
        var remove = new System.Windows.Controls.Button { Content = "Remove automation" };
        // An empty list with a true result signals that existing automation should be cleared, not
        // that the edit was cancelled.
        remove.Click += (_, _) => { Points = []; DialogResult = true; };
        buttons.Children.Add(remove);
        panel.Children.Add(buttons);
        StudioChrome.Apply(this, panel, Owner is MainWindow main ? main.CinematicMotionMode : default);
    }
}
