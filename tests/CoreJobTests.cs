/*
 * Checks the studio core against generated audio. Each test builds sine tones, noise or sessions,
 * usually writing media into a fresh TestAudio folder. It then runs one piece of the core and
 * compares the measured results with tolerances in cents, decibels, seconds or frames. Invalid
 * input must be refused with InvalidDataException or ArgumentException. SoundLibrary and
 * RecordingJournal keep state outside the test folder, so those tests only look for their own
 * entries.
 */
using NAudio.Wave;
using Valvalin;
using Xunit;

public class CoreJobTests
{
    [Fact]
    public void ProjectSavesAndLoadsWithMediaBesideIt()
    {
        string folder = TestAudio.Folder();
        var track = TestAudio.Track(folder, TestAudio.Sine(220, 48000));
        track.Plugins = new LivePluginSettings { TailSeconds = 2, Slots = [new LivePluginSlot { Module = "Echo.vst3", Enabled = false, Parameters = new() { [3] = .5 } }] };
        var session = new Session { Name = "Song", Bpm = 93, Tracks = [track], Markers = [new SessionMarker { Name = "Verse", Seconds = 4 }] };
        string path = Path.Combine(folder, "song.valvalin");
        ProjectStore.Save(session, path);
        // The saved text must not contain the temporary folder, so track media is stored relative
        // to the project file, and Load must resolve it back to the same track.File.
        Assert.DoesNotContain(folder, File.ReadAllText(path));
        var loaded = ProjectStore.Load(path);
        Assert.Equal(93, loaded.Bpm);
        Assert.Equal(track.File, loaded.Tracks[0].File);
        Assert.Equal(.5, loaded.Tracks[0].Plugins.Slots[0].Parameters[3]);
        Assert.False(loaded.Tracks[0].Plugins.Slots[0].Enabled);
        Assert.Equal("Verse", loaded.Markers[0].Name);
    }

    [Fact]
    public void OlderProjectsLoadWithoutPluginsAndBadOnesAreRefused()
    {
        var track = new AudioTrack { File = "a.wav", SourceOut = 1 };
        // A session serialized as version 4 with the Plugins member stripped from its track stands
        // for an older project; Parse must bring it to version 5 with an empty chain.
        var json = System.Text.Json.Nodes.JsonNode.Parse(ProjectStore.Serialize(new Session { Version = 4, Tracks = [track] }))!;
        json["Tracks"]![0]!.AsObject().Remove("Plugins");
        var migrated = ProjectStore.Parse(json.ToJsonString());
        Assert.Equal(5, migrated.Version);
        Assert.Empty(migrated.Tracks[0].Plugins.Slots);

        track.Plugins.Slots.Add(new LivePluginSlot { Module = "Echo.vst3", Parameters = new() { [0] = 1.5 } });
        // A parameter of 1.5 is out of range, so Clone refuses the session.
        Assert.Throws<InvalidDataException>(() => ProjectStore.Clone(new Session { Tracks = [track] }));
        track.Plugins.Slots[0].Parameters[0] = .5; track.Plugins.Slots[0].Sidechain = true;
        // With the value back at .5, turning on Sidechain alone is enough for Clone to refuse it.
        Assert.Throws<InvalidDataException>(() => ProjectStore.Clone(new Session { Tracks = [track] }));
    }

    [Fact]
    public void PluginChainSettingsFollowTheirRules()
    {
        var settings = new LivePluginSettings { TailSeconds = 1, Slots = [new LivePluginSlot { Module = "A.vst3", Automation = new() { [1] = [new AutomationPoint(0, .2)] } }] };
        settings.Validate();
        Assert.True(settings.Active);
        // Copy is deep: the automation point added to the copy and the slot disabled on it leave
        // the original with one point and still active, while the copy, its only slot off, is
        // inactive.
        var copy = settings.Copy();
        copy.Slots[0].Automation[1].Add(new AutomationPoint(1, .4)); copy.Slots[0].Enabled = false;
        Assert.Single(settings.Slots[0].Automation[1]);
        Assert.True(settings.Active);
        Assert.False(copy.Active);

        // Each mutation breaks one rule on a fresh copy: an 11-second tail, a module that is not
        // .vst3, state that is not base64, an automation value of 2, or five slots in all.
        foreach (var bad in new Action<LivePluginSettings>[]
        {
            s => s.TailSeconds = 11,
            s => s.Slots[0].Module = "plugin.dll",
            s => s.Slots[0].StateBase64 = "not base64!",
            s => s.Slots[0].Automation[1] = [new AutomationPoint(0, 2)],
            s => s.Slots.AddRange(Enumerable.Range(0, 4).Select(_ => new LivePluginSlot { Module = "B.vst3" })),
        })
        {
            var broken = settings.Copy(); bad(broken);
            Assert.Throws<InvalidDataException>(broken.Validate);
        }
    }

    [Fact]
    public void PitchCorrectionTunesANoteThatStartsAfterSilence()
    {
        // Half a second of silence, then a sung 432 Hz note: the run does not start at frame 0.
        float[] sung = new float[24000].Concat(TestAudio.Sine(432, 96000)).ToArray();
        var corrected = ValvalinPitchEngine.Correct(new ClipAudio(sung, 48000, 1), new PitchSettings(Strength: 1, RetuneMs: 0));
        double before = MusicAnalysis.DetectPitch(sung, 48000, 60000, 4096).Hertz;
        double after = MusicAnalysis.DetectPitch(corrected.Mono(), 48000, 60000, 4096).Hertz;
        // 432 Hz is about 31.8 cents below 440 (1200·log2(432/440)), so the input fails the
        // 25-cent check, while after full-strength correction the note must sit within 10 cents of
        // 440.
        Assert.True(Math.Abs(TestAudio.Cents(before, 440)) > 25);
        Assert.True(Math.Abs(TestAudio.Cents(after, 440)) < 10, $"corrected to {after} Hz");
        // A 2× timing region whose ends round apart in frames is applied, as Validate accepted it.
        Assert.Equal(sung.Length, VocalTiming.Apply(new ClipAudio(sung, 48000, 1), [new TimingRegion(.600011, .7, .8, .999978)]).Samples.Length);
        // A formant shift that thins the sound stays under the 0.98 peak cap.
        Assert.True(ValvalinPitchEngine.Correct(new ClipAudio(TestAudio.Sine(200, 48000, .9), 48000, 1), new PitchSettings(Strength: 0, FormantSemitones: -6)).Samples.Max(Math.Abs) <= .98f);
    }

    [Fact]
    public void VocalCleanupLowersNoiseAndAlignmentFindsTheDelay()
    {
        var random = new Random(5);
        // Two seconds at 48 kHz: uniform noise of ±.03 everywhere, plus a .2-amplitude 330 Hz tone
        // from frame 24000, 0.5 s; the 0 to 0.4 s profile window therefore holds noise only.
        float[] noisy = Enumerable.Range(0, 96000).Select(i => (float)((i >= 24000 ? .2 * Math.Sin(2 * Math.PI * 330 * i / 48000.0) : 0) + (random.NextDouble() * 2 - 1) * .03)).ToArray();
        var options = new RestorationOptions { NoiseReduction = 1, BreathReduction = 0, ProfileStart = 0, ProfileEnd = .4 };
        Assert.True(options.RemoveClicks);
        var restored = VocalRestoration.Process(new ClipAudio(noisy, 48000, 1), options);
        // Mean power over frames 4800 to 14400 (0.1 to 0.3 s), a noise-only stretch; each process
        // must at least halve it, a drop of 3 dB or more.
        double Power(float[] x) => x.Skip(4800).Take(9600).Average(v => (double)v * v);
        Assert.True(Power(restored.Audio.Samples) < Power(noisy) * .5);
        Assert.Equal(noisy.Length, restored.Audio.Samples.Length);
        var breathless = VocalRestoration.Process(new ClipAudio(noisy, 48000, 1), new RestorationOptions { NoiseReduction = 0, BreathReduction = 1 });
        Assert.True(breathless.BreathCandidates > 0 && Power(breathless.Audio.Samples) < Power(noisy) * .5);

        // With 2 passed to Validate, a profile window ending at 3 and a noise reduction of 1.2 are
        // both refused.
        Assert.Throws<InvalidDataException>(() => new RestorationOptions { ProfileStart = 1, ProfileEnd = 3 }.Validate(2));
        Assert.Throws<InvalidDataException>(() => new RestorationOptions { NoiseReduction = 1.2 }.Validate(2));

        // Three seconds of 220 Hz under two Gaussian swells centred at 0.5 s and 1.8 s; the late
        // copy starts 4800 frames (0.1 s) later with the same length, so the offset must come out
        // near 0.1 s.
        float[] phrase = Enumerable.Range(0, 144000).Select(i => { double t = i / 48000.0; return (float)(.3 * (Math.Exp(-Math.Pow((t - .5) / .1, 2)) + .6 * Math.Exp(-Math.Pow((t - 1.8) / .15, 2))) * Math.Sin(2 * Math.PI * 220 * t)); }).ToArray();
        float[] late = new float[phrase.Length]; Array.Copy(phrase, 0, late, 4800, late.Length - 4800);
        var aligned = VocalRestoration.Align(new ClipAudio(late, 48000, 1), new ClipAudio(phrase, 48000, 1), 1);
        Assert.InRange(aligned.OffsetSeconds, .08, .12);
    }

    [Fact]
    public void BeatFitStretchesALoopToTheSessionTempo()
    {
        var loop = new ClipAudio(TestAudio.Sine(110, 96000), 48000, 1);
        var session = new Session { Bpm = 60 };
        // 96000 frames at 48 kHz make a 2-second loop, four beats at 120 BPM; at the session's 60
        // BPM those beats last 4 seconds, and the pitch must stay within 25 cents of 110 Hz.
        var anchors = BeatWarp.Uniform(loop, 120, 0, session);
        var fitted = BeatWarp.Render(loop, anchors, 0, session);
        Assert.InRange(fitted.Seconds, 3.99, 4.01);
        Assert.True(Math.Abs(TestAudio.Cents(MusicAnalysis.DetectPitch(fitted.Mono(), 48000, 48000, 4096).Hertz, 110)) < 25);
        Assert.Throws<InvalidDataException>(() => BeatWarp.Uniform(loop, 500, 0, session));
    }

    [Fact]
    public void MixExportMeetsItsLoudnessTargetUnderTheCeiling()
    {
        string folder = TestAudio.Folder();
        var a = TestAudio.Track(folder, TestAudio.Sine(220, 96000, .1)); var b = TestAudio.Track(folder, TestAudio.Sine(330, 96000, .1));
        // Both tones last 2 seconds at .1 amplitude; moving b to 1 s makes the mix end at 3 s, and
        // the file may run up to 0.2 s past that.
        b.Position = 1; b.Pan = .5f;
        var session = new Session { Tracks = [a, b] };
        string output = Path.Combine(folder, "mix.wav");
        var result = StudioExport.Render(session, output, new ExportOptions { TargetLufs = -16, CeilingDb = -1 });
        using var reader = new WaveFileReader(output);
        Assert.InRange(reader.TotalTime.TotalSeconds, 2.99, 3.2);
        // Loudness must land within 1 LU of the −16 target, and true peak may exceed the −1 dB
        // ceiling by at most 0.1 dB.
        Assert.InRange(result.After.IntegratedLufs!.Value, -17, -15);
        Assert.True(result.After.TruePeakDb <= -.9);
        var mastered = Mastering.Process(TestAudio.Sine(220, 9600, .5));
        Assert.Equal(MusicAnalysis.Db(mastered.Samples.Max(Math.Abs)), mastered.PeakDb, 3);
        Assert.Throws<InvalidDataException>(() => StudioExport.Render(session, output, new ExportOptions { Rate = 22050 }));
    }

    [Fact]
    public async Task PlaybackStoppedWhileFillingReturns()
    {
        var track = TestAudio.Track(TestAudio.Folder(), TestAudio.Sine(220, 96000));
        using var engine = new AudioEngine();
        // Ten rounds of starting and at once stopping give a stop several chances to land while
        // playback is still filling.
        for (int i = 0; i < 10; i++)
        {
            var play = engine.PlayAsync(new Session { Tracks = [track] }, 0, -1);
            engine.StopPlayback();
            // WhenAny hands back the play task only if it finished within five seconds; the delay
            // winning means playback hung after the stop.
            Assert.Same(play, await Task.WhenAny(play, Task.Delay(5000)));
        }
    }

    [Fact]
    public void ALibraryIndexThatCannotBeReadIsNotOverwritten()
    {
        string folder = TestAudio.Folder(), kept = Path.Combine(folder, "kept.wav");
        SoundLibrary.Remember(kept);
        // FileShare.None blocks SoundLibrary from opening the index, so Remember must throw
        // instead of writing an index that lacks the earlier entry, which is still listed
        // afterwards.
        using (new FileStream(Path.Combine(SoundLibrary.Folder, "sounds.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Throws<IOException>(() => SoundLibrary.Remember(Path.Combine(folder, "later.wav")));
        Assert.Contains(SoundLibrary.Read(), s => s.File == kept);
    }

    [Fact]
    public void TakeScoringPrefersTheCleanTake()
    {
        string folder = TestAudio.Folder();
        float[] clean = TestAudio.Sine(440, 96000, .3);
        var good = TestAudio.Track(folder, clean, "clean");
        var clipped = TestAudio.Track(folder, clean.Select(v => Math.Clamp(v * 20, -1f, 1f)).ToArray(), "clipped");
        // The shared lane key and take group make these two takes of one part; Group finds both
        // from the clean take's id, and Strongest activates only the higher score.
        clipped.LaneId = good.LaneKey; good.TakeGroup = clipped.TakeGroup = "verse";
        var session = new Session { Key = "A minor", Tracks = [good, clipped] };
        var reports = SessionProducer.Group(session, good.Id).Select(t => SessionProducer.Assess(t, session)).ToList();
        Assert.Equal(2, reports.Count);
        Assert.True(reports.Single(r => r.Id == good.Id).Score > reports.Single(r => r.Id == clipped.Id).Score);
        var strongest = SessionProducer.Strongest(session, good.Id, reports);
        Assert.True(strongest.Tracks.Single(t => t.Id == good.Id).TakeActive);
        Assert.False(strongest.Tracks.Single(t => t.Id == clipped.Id).TakeActive);
    }

    [Fact]
    public void SongStarterBuildsAnArrangement()
    {
        string folder = TestAudio.Folder();
        var session = SongStarter.Create("EDM / midnight lights", folder, 128, 9, true);
        Assert.Equal("A minor", session.Key);
        Assert.Equal(["Intro", "Verse", "Chorus", "Verse 2", "Chorus 2", "Outro"], session.Markers.Select(m => m.Name));
        Assert.All(session.Tracks, t => Assert.True(File.Exists(t.File) && t.Duration > 0));
        // At 128 BPM a four-beat bar lasts 240/128 = 1.875 s, so eight bars put the loop end at 15
        // s.
        Assert.Equal(8 * 240 / 128.0, session.LoopEnd, 6);
        Assert.Throws<ArgumentException>(() => SongStarter.Create("Polka", folder));
    }

    [Fact]
    public void AnalysisFindsPhrasesPitchAndPeak()
    {
        // One second each of 440 Hz, silence and 523.25 Hz; the silent second splits two phrases.
        float[] phrase = TestAudio.Sine(440, 48000).Concat(new float[48000]).Concat(TestAudio.Sine(523.25, 48000)).ToArray();
        var report = MusicAnalysis.Analyze(new ClipAudio(phrase, 48000, 1));
        Assert.Equal(2, report.Phrases.Count);
        Assert.Contains(report.Pitch, p => p.Hertz > 0 && Math.Abs(TestAudio.Cents(p.Hertz, 440)) < 10);
        // The range brackets 20·log10(.3) ≈ −10.46 dB, the peak of a sine at .3.
        Assert.InRange(report.PeakDb, -10.6, -10.3);
    }

    [Fact]
    public void AnalysisReadsTheTempoAndKeyOfABeat()
    {
        // An A minor chord struck on every beat at 100 BPM, each stroke decaying before the next.
        int beat = 48000 * 60 / 100;
        // Each stroke decays as e^(−n/4800) and is down to e^−6, about .25 percent, when the next
        // of the 28800-frame (0.6 s) beats starts; 220, 261.63 and 329.63 Hz are A, C and E.
        float[] beats = Enumerable.Range(0, beat * 32).Select(i => (float)(Math.Exp(-(i % beat) / 4800.0) * new[] { 220.0, 261.63, 329.63 }.Sum(hz => .2 * Math.Sin(2 * Math.PI * hz * i / 48000)))).ToArray();
        var report = MusicAnalysis.Analyze(new ClipAudio(beats, 48000, 1));
        Assert.InRange(report.Bpm, 98, 102);
        Assert.Equal("A minor", report.Key);
    }

    [Fact]
    public async Task RecordingSpoolKeepsOrderAndSurfacesFailures()
    {
        string folder = TestAudio.Folder();
        await ReliabilityVerification.RunAsync(folder);
        Assert.NotEmpty(Directory.GetFiles(folder));
    }

    [Fact]
    public void ACutOffTakeIsRepairedFromItsLastCheckpoint()
    {
        string folder = TestAudio.Folder(), take = Path.Combine(folder, "take.wav");
        var journal = new RecordingJournal(take, 48000, 1, 32, true);
        var writer = new WaveFileWriter(take, WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
        float[] block = TestAudio.Sine(220, 4800);
        // Flush puts the 4800 four-byte float samples, 19200 bytes, on disk without closing the
        // writer.
        writer.WriteSamples(block, 0, block.Length); writer.Flush();
        journal.Checkpoint(block.Length * 4 + 2);       // two bytes of a frame that never finished
        byte[] before = File.ReadAllBytes(take);         // the header still says no data: cut off here

        Assert.Contains(RecordingJournal.Pending(), c => c.File == take);
        // The repair goes to a new file under recovered and trims the checkpointed 19202 bytes
        // back to 19200, the last whole frame, leaving the original untouched.
        string repaired = RecordingJournal.RepairCopy(take, Path.Combine(folder, "recovered"));
        using (var reader = new WaveFileReader(repaired)) Assert.Equal(block.Length * 4, reader.Length);
        Assert.Equal(before, File.ReadAllBytes(take));

        // Finishing the journal takes the take off the pending list, and a take with no pending
        // journal cannot be repaired.
        journal.Finish(block.Length * 4); writer.Dispose();
        Assert.DoesNotContain(RecordingJournal.Pending(), c => c.File == take);
        Assert.Throws<InvalidDataException>(() => RecordingJournal.RepairCopy(take, folder));
    }

    [Fact]
    public void ARepairedTakeThatJoinedTheSessionLeavesTheRecoveryList()
    {
        string folder = TestAudio.Folder(), repaired = Path.Combine(folder, "repaired.wav"), other = Path.Combine(folder, "other.wav");
        File.WriteAllBytes(repaired, []); File.WriteAllBytes(other, []);
        new RecordingJournal(repaired, 48000, 1, 16, false); new RecordingJournal(other, 48000, 1, 16, false);
        // The extra "." segment shows that Forget matches the take by its normalized path.
        RecordingJournal.Forget(Path.Combine(folder, ".", "repaired.wav"));
        Assert.DoesNotContain(RecordingJournal.Pending(), c => c.File == repaired);
        Assert.Contains(RecordingJournal.Pending(), c => c.File == other);
        RecordingJournal.Forget(other);
    }
}
