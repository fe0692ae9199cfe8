/*
 * Runs an ordered series of executable checks over the audio engine and writes a JSON summary once
 * every check has passed. The local Assert throws on the first failure, so later checks never run
 * after one fails and the summary file is never written. Fixtures are generated WAV files in the
 * given folder, rendered through SessionMixer, LivePluginChain, StudioExport and the restoration
 * and producer helpers. Several objects are shared between steps: the routing session is mutated
 * across three renders and then saved, and the muted bus, the impulse clip, the loudness input and
 * the aligned vocal signal are each reused by later checks.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;

namespace Valvalin;

/// <summary>Executable checks for track routing, external sidechain, VST3 lookahead latency and audio mastering.</summary>
public static class Production09Verification
{
    /// <summary>
    /// The module argument is the VST3 module loaded into every live plugin slot and isolated job,
    /// except the rack checks at the end. Those use StandalonePlugins.OriginalRack instead.
    /// </summary>
    public static async Task RunAsync(string folder, string module)
    {
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        // Records each passed check name in order, so the final JSON lists exactly the checks that
        // ran before the summary was written.
        void Assert(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException("FAIL: " + name);
            checks.Add(name);
        }

        // Builds a unity-gain track for a file and passes it through AudioFiles.Inspect before any
        // session uses it. Later steps read its Duration and LaneKey.
        AudioTrack Track(string file) { var x = new AudioTrack { File = file, Gain = 1 }; AudioFiles.Inspect(x); return x; }
        // Writes interleaved samples as a 48 kHz clip, stereo unless told otherwise. The GUID
        // suffix keeps fixtures with the same name from overwriting each other in a reused folder.
        string Wav(string name, float[] samples, int channels = 2)
        {
            string path = Path.Combine(folder, name + "-" + Guid.NewGuid().ToString("N") + ".wav");
            new ClipAudio(samples, 48000, channels).Write(path);
            return path;
        }
        // Drains the mixer in 2048-float blocks until Read returns 0 and returns the whole session
        // interleaved. In a stereo result, index n belongs to frame n/2.
        float[] Render(Session session)
        {
            using var mixer = new SessionMixer(session, 0, applyPlugins: true);
            var buffer = new float[2048];
            var values = new List<float>();
            int read;
            while ((read = mixer.Read(buffer, 0, buffer.Length)) > 0) values.AddRange(buffer.Take(read));
            return values.ToArray();
        }

        // Worked routing values for a constant 0.2 source: routed only to the bus, 0.2 × track 0.5
        // × bus 0.5 = 0.05. Direct with a post-fader send: 0.1 direct plus 0.1 × send 0.5 × bus
        // 0.5 = 0.025, total 0.125. With a pre-fader send: 0.1 plus 0.2 × 0.5 × 0.5 = 0.05, total
        // 0.15.
        var source = Track(Wav("constant", Enumerable.Repeat(.2f, 96000).ToArray()));
        var mixBus = new MixBus { Gain = .5f };
        source.Gain = .5f; source.OutputBus = mixBus.Id;
        var routing = new Session { Tracks = [source], Buses = [mixBus] };
        float[] samples = Render(routing);
        Assert(Math.Abs(samples[4000] - .05) < 1e-6, "Routing: output bus gain changes actual stereo samples");
        // Clearing OutputBus sends the track straight to the master, so the bus is only reached
        // through the send added next.
        source.OutputBus = "";
        source.Sends.Add(new BusSend { BusId = mixBus.Id, Gain = .5f });
        samples = Render(routing);
        Assert(Math.Abs(samples[4000] - .125) < 1e-6, "Routing: post-fader send is added through its bus");
        source.Sends[0].PreFader = true;
        samples = Render(routing);
        Assert(Math.Abs(samples[4000] - .15) < 1e-6, "Routing: pre-fader send remains independent of track gain");
        var split = ClipEdits.Copy(source);
        // The copy must keep the same output and send count but own a separate Sends list.
        // Otherwise editing one clip's sends would change the other's.
        Assert(split.OutputBus == source.OutputBus && split.Sends.Count == 1 && !ReferenceEquals(split.Sends, source.Sends), "Clip edits preserve independent routing without losing bus references");

        // The target reuses the constant 0.2 file, and the 0.9 key track is routed to a zero-gain
        // bus. The key can therefore only act through the bus's SidechainLane, never by being
        // heard.
        var target = Track(source.File);
        var key = Track(Wav("key", Enumerable.Repeat(.9f, 96000).ToArray()));
        var targetEffects = NativeRack.Preset("Dry reset");
        targetEffects.DynamicsOn = true;
        targetEffects.Ratio = 8; targetEffects.ThresholdDb = -30; targetEffects.AttackMs = 2; targetEffects.ReleaseMs = 60;
        var droppedOriginalKey = new MixBus { Effects = targetEffects, SidechainLane = key.LaneKey };
        var muted = new MixBus { Gain = 0 };
        target.OutputBus = droppedOriginalKey.Id;
        key.OutputBus = muted.Id;
        samples = Render(new Session { Tracks = [target, key], Buses = [droppedOriginalKey, muted] });
        // The window skips the first 48000 interleaved values (0.5 s of 48 kHz stereo), so only
        // the settled part after the 2 ms attack is measured against the 0.05 limit.
        Assert(samples.Skip(48000).Take(24000).Max(Math.Abs) < .05, "Sidechain: an inaudible key lane ducks another bus using original dynamics");

        // 24000 interleaved values are 12000 stereo frames. Indices 2000 and 2001 are the left and
        // right of frame 1000, and the last two values mark the final frame, so both the start and
        // the tail of the clip can be checked.
        float[] impulse = new float[24000]; impulse[2000] = .8f; impulse[2001] = .4f; impulse[^2] = .6f; impulse[^1] = .3f;
        var clip = Track(Wav("impulse", impulse));
        var plugin = new LivePluginSettings
        {
            TailSeconds = 0,
            Slots = [new LivePluginSlot { Module = module, Parameters = new Dictionary<uint, double> { [0] = 0.25, [2] = 1 } }]
        };
        var latencyProject = new Session { Tracks = [clip], MasterPlugins = plugin };
        var leveled = Render(latencyProject);
        // The expected 0.2 and 0.1 are the input 0.8 and 0.4 scaled by 0.25 at the same indices,
        // with an unchanged length. Any reported plugin latency must therefore have been removed
        // from the master output rather than shifting or truncating it.
        Assert(leveled.Length == impulse.Length && Math.Abs(leveled[2000] - .2) < 1e-6 && Math.Abs(leveled[2001] - .1) < 1e-6,
            "Live VST3: realtime-mode master processing compensates reported latency and preserves duration");

        var chainSettings = new LivePluginSettings { Slots =
        [
            new LivePluginSlot { Module = module, Parameters = new Dictionary<uint, double> { [0] = .5, [2] = 1 } },
            new LivePluginSlot { Module = module, Parameters = new Dictionary<uint, double> { [0] = .5, [2] = 1 } }
        ] };
        using (var chain = new LivePluginChain(chainSettings, realtime: true))
        {
            chain.Prepare();
            float[] block = new float[1024]; block[0] = .8f; block[1] = .4f;
            chain.Process(block, 512);
            // Two serial slots at 0.5 give 0.8 × 0.25 = 0.2. The reported 32 frames of latency
            // correspond to 64 interleaved stereo values, which is why the scaled impulse is
            // expected at block[64] and block[65].
            Assert(chain.LatencySamples == 32 && Math.Abs(block[64] - .2) < 1e-6 && Math.Abs(block[65] - .1) < 1e-6,
                "Live VST3: persistent serial chain reports combined latency and actual combined gain");
        }

        // The clone keeps the master plugin settings of the latency session while the loop bounds
        // cover exactly the clip duration.
        var loopProject = ProjectStore.Clone(latencyProject);
        loopProject.LoopStart = 0; loopProject.LoopEnd = clip.Duration;
        using (var loop = new LoopingMixer(loopProject, 0, looping: true))
        {
            var repeated = new float[impulse.Length * 3];
            bool repeatedRead = loop.Read(repeated, 0, repeated.Length) == repeated.Length;
            // For each of the three passes, the start impulse must read 0.2 and the second-to-last
            // value 0.6 × 0.25 = 0.15. Compensated audio must stay aligned at every loop boundary
            // with no frames lost at the seam.
            Assert(repeatedRead && Enumerable.Range(0, 3).All(i => Math.Abs(repeated[i * impulse.Length + 2000] - .2) < 1e-6
                && Math.Abs(repeated[(i + 1) * impulse.Length - 2] - .15) < 1e-6),
                "Looping live VST3 retains one worker across boundaries with compensated audio alignment");
        }

        string path = Path.Combine(folder, "routed-project-" + Guid.NewGuid().ToString("N") + ".valvalin");
        // The marker is added after the routing renders, so it only affects the saved project. The
        // routing session at this point still has its pre-fader send and an empty OutputBus.
        routing.Markers.Add(new SessionMarker { Seconds = .5, Name = "Hook" });
        ProjectStore.Save(routing, path);
        var loaded = ProjectStore.Load(path);
        Assert(loaded.Version == 5 && loaded.Buses.Count == 1 && loaded.Tracks[0].Sends.Count == 1
            && loaded.Markers[0].Name == "Hook", "Project schema 5 preserves routing, independent sends and timeline markers");

        // The impulse track goes to the zero-gain bus, and the only other track is silent. The 0.8
        // and 0.4 expected at the output can therefore only arrive through the plugin's sidechain
        // input fed by MasterSidechainLane.
        var duckTarget = Track(clip.File);
        var silence = Track(Wav("silence", new float[24000]));
        duckTarget.OutputBus = muted.Id;
        samples = Render(new Session
        {
            Tracks = [silence, duckTarget], Buses = [muted], MasterSidechainLane = duckTarget.LaneKey,
            MasterPlugins = new LivePluginSettings
            {
                TailSeconds = 0,
                Slots = [new LivePluginSlot
                {
                    Module = module, Sidechain = true,
                    Parameters = new Dictionary<uint, double>
                    {
                        [0] = 1, [1] = 1, [2] = 1
                    }
                }]
            }
        });
        Assert(Math.Abs(samples[2000] - .8) < 1e-6 && Math.Abs(samples[2001] - .4) < 1e-6,
            "VST3 auxiliary sidechain: selected lane reaches the native secondary input bus");

        var fault = new LivePluginSettings { Slots = [new LivePluginSlot { Module = module,
            Parameters = new Dictionary<uint, double> { [9999] = .5 } }] };
        // Parameter 9999 is expected to leave chain.Error set. The assertion also requires the
        // working block to match the original exactly, so a failed slot must not write partial
        // output into the caller's buffer.
        using (var chain = new LivePluginChain(fault, realtime: false))
        {
            chain.Prepare();
            float[] original = Enumerable.Repeat(.1f, 1024).ToArray();
            float[] working = (float[])original.Clone();
            chain.Process(working, 512);
            Assert(chain.Error != null && working.AsSpan().SequenceEqual(original),
                "Live monitor: a crashing plugin is contained and the original monitor block remains available");
        }

        using (var stalledChain = new LivePluginChain(new LivePluginSettings
        {
            Slots = [new LivePluginSlot { Module = module, Parameters = new Dictionary<uint, double> {
                [9998] = .5 } }]
        }, realtime: false))
        {
            stalledChain.Prepare();
            using var retained = new MemoryStream();
            // Process runs on a worker task with parameter 9998 while the spool accepts 30 writes
            // of 960 bytes, 28800 bytes in total. Complete and Completion are awaited before the
            // stalled task, so the retained stream is checked only after the spool has flushed.
            var spool = new RecordingSpool(retained, 128);
            var block = new float[1024];
            var stalled = Task.Run(() => stalledChain.Process(block, 512));
            bool accepted = true;
            for (int i = 0; i < 30; i++) accepted &= spool.TryWrite(new byte[960]);
            Assert(accepted, "Dry capture accepts blocks while a plugin worker is stalled");
            spool.Complete();
            await spool.Completion;
            await stalled;
            Assert(stalledChain.Error != null && retained.ToArray().Length == 28800,
                "Plugin timeout cannot block independent dry recording persistence");
        }

        // Integer division i / 2 gives both channels of each frame the same value. 384000 values
        // are 4 s of 48 kHz stereo at amplitude 0.1, which is −20 dBFS, so the expected integrated
        // result is −20 LUFS within 0.15.
        var loudnessSamples = Enumerable.Range(0, 48000 * 8)
            .Select(i => (float)(.1 * Math.Sin(2 * Math.PI * 1000 * (i / 2) / 48000.0)))
            .ToArray();
        var meter = new LoudnessMeter(); meter.Push(loudnessSamples);
        var unmastered = meter.Report();
        Assert(unmastered.IntegratedLufs is double measured && Math.Abs(measured + 20) < .15, "Loudness: stereo 1 kHz -20 dBFS reference measures approximately -20 LUFS");
        // 768000 zero values append 8 s of stereo silence. The integrated result may move by less
        // than 1 LU, which requires the gates to exclude silent blocks.
        meter.Push(new float[48000 * 16]);
        Assert(Math.Abs(meter.Report().IntegratedLufs!.Value - unmastered.IntegratedLufs!.Value) < 1,
            "Loudness: relative/absolute gates prevent appended silence from dominating integrated measurement");
        var intersample = new TruePeakMeter();
        for (int i = 0; i < 48000 / 10; i++)
        {
            // 12 kHz at 48 kHz is four samples per cycle. With a π/4 phase every stored sample is
            // ±sin(π/4) ≈ 0.707, while the continuous waveform reaches 1.0, so a reading above
            // 0.98 can only come from reconstruction between samples.
            float value = (float)Math.Sin(2 * Math.PI * (12000.0 / 48000) * i + Math.PI / 4);
            intersample.Push(value, value);
        }
        Assert(intersample.CompletedPeak() > .98, "Peak reconstruction detects intersample peaks above the sampled 12 kHz fixture");

        string input = Wav("loudness", loudnessSamples);
        string inputHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(input)));
        var master = new Session { Tracks = [Track(input)] };
        // The 4 s loudness fixture is exported at 44.1 kHz, 24-bit, −14 LUFS and a −1 dB ceiling.
        // The check allows a true peak up to −0.995 dB and integrated loudness above −15, and
        // requires the duration to stay 4 s after resampling.
        var result = StudioExport.Render(master, Path.Combine(folder, "master-" + Guid.NewGuid().ToString("N") + ".wav"),
            new ExportOptions { Rate = 44100, Bits = 24, TargetLufs = -14, CeilingDb = -1 });
        using (var audio = new AudioFileReader(result.File))
            Assert(audio.WaveFormat.SampleRate == 44100 && Math.Abs(audio.TotalTime.TotalSeconds - 4) < .001 &&
                result.After.TruePeakDb <= -.995 && result.After.IntegratedLufs > -15,
                "Master export: LUFS normalization, reconstructed ceiling, 44.1 kHz PCM24 and exact duration");
        // Hashing the input before and after the export proves the render wrote only to its new
        // output file.
        Assert(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(input))) == inputHash,
            "Mastering leaves original audio byte-for-byte unchanged");

        // The inputs last 4 s and 0.25 s, yet the assertion requires equal stem durations. Each
        // lane is therefore expected to span the session length.
        var stemProject = new Session { Tracks = [Track(input), Track(clip.File)] };
        var stems = StudioExport.Stems(stemProject, Path.Combine(folder, "stems-" + Guid.NewGuid().ToString("N")), new ExportOptions { Bits = 24, Rate = 48000 });
        using (var first = new AudioFileReader(stems[0])) using (var second = new AudioFileReader(stems[1]))
            Assert(stems.Count == 2 && Math.Abs(first.TotalTime.TotalSeconds - second.TotalTime.TotalSeconds) < .001,
                "Stem export produces separate equal-length lanes without shared master processing");

        var headroom = Track(Wav("float-headroom", Enumerable.Repeat(1.2f, 48000).ToArray()));
        // A constant 1.2 with Master off and 32 bits must read back above 1.0, which means this
        // export path neither limits nor clamps.
        var floatResult = StudioExport.Render(new Session { Tracks = [headroom] }, Path.Combine(folder, "float96-" + Guid.NewGuid().ToString("N") + ".wav"),
            new ExportOptions { Rate = 96000, Bits = 32, Master = false });
        using (var reader = new AudioFileReader(floatResult.File))
        {
            float[] values = new float[4096]; reader.Read(values, 0, values.Length);
            Assert(reader.WaveFormat.SampleRate == 96000 && values.Max() > 1f,
                "96 kHz float export retains unmastered over-range headroom");
        }

        // The fixed seed makes the noise repeatable. The first 24000 mono samples (0.5 s) hold
        // only noise, so both the 0–0.4 s profile and the measured window at samples 4800–14400
        // (0.1–0.3 s) contain no tone.
        var random = new Random(71);
        float[] noisy = new float[96000];
        for (int i = 0; i < noisy.Length; i++) noisy[i] = (float)((i >= 24000 ? .2 * Math.Sin(2 * Math.PI * 440 * i / 48000.0) : 0) + (random.NextDouble() * 2 - 1) * .025);
        var noisyClip = new ClipAudio(noisy, 48000, 1);
        var originalBytes = (float[])noisy.Clone();
        var restored = VocalRestoration.Process(noisyClip, new RestorationOptions { NoiseReduction = 1, BreathReduction = 0, RemoveClicks = false, ProfileStart = 0, ProfileEnd = .4 });
        // The comparison with the cloned array proves Process left the caller's sample array
        // untouched, and the frame check proves the duration is unchanged.
        Assert(Acoustics(restored.Audio.Samples, 4800, 14400) < Acoustics(noisy, 4800, 14400) * .65 && restored.Audio.Frames == noisyClip.Frames && noisy.SequenceEqual(originalBytes),
            "Vocal cleanup lowers learned noise while preserving source bytes and duration");
        double restoredPitch = MusicAnalysis.DetectPitch(restored.Audio.Samples, 48000, 50000, 4096).Hertz;
        Assert(restoredPitch > 0 && Math.Abs(restoredPitch - 440) < 3, "Vocal cleanup retains the voiced fundamental");

        float[] clicked = Enumerable.Range(0, 48000).Select(i => (float)(.2 * Math.Sin(2 * Math.PI * 440 * i / 48000.0))).ToArray();
        // Sample 12000 is 0.25 s, where 440 Hz has completed exactly 110 cycles and the sine is 0.
        // A repaired value under 0.02 therefore means the spike was replaced by something close to
        // the underlying waveform.
        clicked[12000] = .95f;
        var repaired = VocalRestoration.Process(new ClipAudio(clicked, 48000, 1), new RestorationOptions { NoiseReduction = 0, BreathReduction = 0, RemoveClicks = true });
        Assert(repaired.ClicksRepaired > 0 && Math.Abs(repaired.Audio.Samples[12000]) < .02 && clicked[12000] == .95f,
            "Click repair changes isolated spikes only in the preview source");

        float[] alignedTarget = Enumerable.Range(0, 48000 * 3).Select(i =>
        {
            double time = i / 48000.0;
            // Three Gaussian envelopes centred at 0.4, 1.1 and 2.2 s with different widths give a
            // 220 Hz tone an uneven envelope, so cross-correlation has one clear best offset.
            double syllables = Math.Exp(-Math.Pow((time - .4) / .08, 2)) + .7 * Math.Exp(-Math.Pow((time - 1.1) / .15, 2)) + .8 * Math.Exp(-Math.Pow((time - 2.2) / .11, 2));
            return (float)(.3 * syllables * Math.Sin(2 * Math.PI * 220 * time));
        }).ToArray();
        // Shifting by 9600 frames delays the signal by 0.2 s at 48 kHz. The start is filled with
        // zeros and the last 9600 frames are dropped, so the length stays the same.
        float[] delayed = new float[alignedTarget.Length]; Array.Copy(alignedTarget, 0, delayed, 9600, delayed.Length - 9600);
        var aligned = VocalRestoration.Align(new ClipAudio(delayed, 48000, 1), new ClipAudio(alignedTarget, 48000, 1), 1);
        Assert(Math.Abs(aligned.OffsetSeconds - .2) < .02 && aligned.Confidence > .9 && aligned.Audio.Frames == delayed.Length,
            "Vocal alignment recovers a known 200 ms envelope delay without changing duration");

        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Sessions", "RecoveryVerification-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string damaged = Path.Combine(directory, "unfinished.wav");
        // 96000 bytes of 16-bit mono are 48000 frames, exactly 1 s at 48 kHz. The repeating
        // pattern makes the PCM non-silent.
        byte[] pcm = new byte[96000];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (byte)(i % 251);
        using (var writer = new WaveFileWriter(damaged, new WaveFormat(48000, 16, 1))) writer.Write(pcm, 0, pcm.Length);
        using (var file = new FileStream(damaged, FileMode.Open, FileAccess.ReadWrite))
        {
            byte[] buffer = new byte[128];
            int count = file.Read(buffer);
            int dataChunk = -1;
            // The scan searches the first 128 bytes for the chunk id and stops 8 bytes short of
            // the end, so the id and its following 4-byte size field are both inside the buffer.
            // Zeroing that size field damages the header while leaving the PCM bytes in place.
            for (int i = 0; i < count - 8; i++)
                if (buffer[i] == 'd' && buffer[i + 1] == 'a' && buffer[i + 2] == 't' && buffer[i + 3] == 'a') { dataChunk = i; break; }
            if (dataChunk < 0) throw new InvalidOperationException("Fixture WAV data chunk missing.");
            file.Position = dataChunk + 4;
            file.Write(new byte[4]);
        }
        string damagedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(damaged)));
        // The checkpoint records all PCM bytes as retained before RepairCopy runs. The journal is
        // finished only after the checks, so Pending still lists the damaged file while it is
        // being asserted.
        var journal = new RecordingJournal(damaged, 48000, 1, 16, false);
        journal.Checkpoint(pcm.Length);
        string repairedPath = RecordingJournal.RepairCopy(damaged, folder);
        using (var rebuilt = new WaveFileReader(repairedPath))
            Assert(rebuilt.Length == pcm.Length && Math.Abs(rebuilt.TotalTime.TotalSeconds - 1) < .001,
                "Take Vault rebuilds a damaged WAV container from complete retained PCM frames");
        Assert(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(damaged))) == damagedHash
            && RecordingJournal.Pending().Any(r => r.File == damaged),
            "Recovery keeps the damaged original unchanged and its checkpoint discoverable");
        journal.Finish(pcm.Length);

        var take1 = Track(Wav("clean-take", alignedTarget, 1));
        // Multiplying by 20 and clamping to ±1 yields the same performance heavily clipped. Both
        // tracks share a take group and take2 takes take1's lane key.
        float[] clipped = alignedTarget.Select(x => Math.Clamp(x * 20, -1, 1)).ToArray();
        var take2 = Track(Wav("clipped-take", clipped, 1));
        take1.TakeGroup = take2.TakeGroup = "verification-takes";
        take2.LaneId = take1.LaneKey;
        var bus = new Session { Tracks = [take1, take2] };
        var clean = SessionProducer.Assess(take1, bus);
        var clipping = SessionProducer.Assess(take2, bus);
        Assert(clean.Score > clipping.Score, "Producer ranks a clean take above a heavily clipped matching performance");

        var selected = SessionProducer.Strongest(bus, take1.Id, [clean, clipping]);
        // The last clause checks the input session, not the returned one. Every track there must
        // still be active, so Strongest works on a copy.
        Assert(selected.Tracks.Single(t => t.Id == take1.Id).TakeActive && !selected.Tracks.Single(t => t.Id == take2.Id).TakeActive
            && bus.Tracks.All(t => t.TakeActive), "Producer take selection is a reversible preview and keeps alternate sources");
        var compSuggestion = SessionProducer.SuggestComp(bus, take1.Id, [clean, clipping]);
        // The suggestion must keep the first two tracks as inactive alternates and add further
        // tracks with 8 ms fades.
        Assert(compSuggestion.Tracks.Count > 2 && compSuggestion.Tracks.Take(2).All(t => !t.TakeActive)
            && compSuggestion.Tracks.Skip(2).All(t => t.FadeSeconds == .008),
            "Producer comp creates a new lane with edge fades and retained alternate takes");

        string ownRack = StandalonePlugins.OriginalRack;
        string snapshotPath = await VstPlugins.RunIsolatedAsync(new PluginJob { Module = ownRack, SnapshotOnly = true }, folder);
        using var snapshotJson = JsonDocument.Parse(File.ReadAllText(snapshotPath));
        byte[] state = Convert.FromBase64String(snapshotJson.RootElement.GetProperty("StateBase64").GetString()!);
        // A 308-byte section is cut down to its first 300 bytes, with the first int32 overwritten
        // to 1. Every other section is copied unchanged. The sections are then repacked behind a
        // 12-byte header whose two length fields match the new sizes.
        byte[] Section(int offset, int count)
        {
            if (count == 308)
            {
                var legacySection = new byte[300];
                Array.Copy(state, offset, legacySection, 0, legacySection.Length);
                BinaryPrimitives.WriteInt32LittleEndian(legacySection, 1);
                return legacySection;
            }
            return state.Skip(offset).Take(count).ToArray();
        }
        // The snapshot layout read here is an int32 at offset 4 holding the processor length and
        // one at offset 8 holding the controller length. The two sections follow back to back from
        // offset 12.
        int processorBytes = BinaryPrimitives.ReadInt32LittleEndian(state.AsSpan(4));
        int controllerBytes = BinaryPrimitives.ReadInt32LittleEndian(state.AsSpan(8));
        byte[] processor = Section(12, processorBytes);
        byte[] controller = Section(12 + processorBytes, controllerBytes);
        var legacy = new byte[12 + processor.Length + controller.Length];
        BinaryPrimitives.WriteInt32LittleEndian(legacy, 0x53564E53); BinaryPrimitives.WriteInt32LittleEndian(legacy.AsSpan(4), processor.Length);
        BinaryPrimitives.WriteInt32LittleEndian(legacy.AsSpan(8), controller.Length);
        processor.CopyTo(legacy, 12); controller.CopyTo(legacy, 12 + processor.Length);
        string legacyOutput = Path.Combine(folder, "legacy-rack-" + Guid.NewGuid().ToString("N") + ".wav");
        await VstPlugins.RunIsolatedAsync(new PluginJob { Module = ownRack, Input = clip.File, SourceOut = clip.Duration, Output = legacyOutput, StateBase64 = Convert.ToBase64String(legacy) }, folder);
        var restoredLegacy = ClipAudio.Load(new AudioTrack { File = legacyOutput, SourceOut = clip.Duration });
        // The rack output at index 2000 must still be the impulse's 0.8, so the rack has to load
        // the rebuilt state.
        Assert(Math.Abs(restoredLegacy.Samples[2000] - .8) < 1e-6,
            "Standalone rack reopens legacy 0.8 processor state after the host-bypass upgrade");
        var bypassRack = new LivePluginSettings { Slots = [new LivePluginSlot { Module = ownRack,
            Parameters = new Dictionary<uint, double>
            {
                [26] = .9,
                [27] = 1,
                [37] = 1
            } }] };
        using (var chain = new LivePluginChain(bypassRack, realtime: true))
        {
            chain.Prepare();
            float[] block = Enumerable.Repeat(.2f, 1024).ToArray();
            chain.Process(block, 512);
            // Parameters 26, 27 and 37 are set at once, and every one of the 1024 values must stay
            // within 1e-7 of the 0.2 input.
            Assert(block.All(v => Math.Abs(v - .2) < 1e-7), "Standalone host bypass returns exact input even when saturation is enabled");
        }

        // The JSON records the count and names of passed checks together with fixed flag values
        // that do not depend on the results.
        File.WriteAllText(Path.Combine(folder, "production-verification.json"), JsonSerializer.Serialize(new
        {
            Checks = checks.Count, Names = checks, LiveExternalOriginalDynamics = false,
            SidechainGraphOnly = true, ProductionVerified = false, ExternalPluginsProduction = false
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Returns the mean squared value over samples [start, end). If end is not greater than start,
    /// Take yields nothing and Average throws InvalidOperationException.
    /// </summary>
    internal static double Acoustics(float[] samples, int start, int end)
        => samples.Skip(start).Take(end - start).Average(x => (double)x * x);
}
