/*
 * Checks the live monitoring path: the verification run's report, a monitor that turns queued
 * 16-bit input into stereo floats, the live tuner's delay, level and pitch on a held note, and
 * latency calibration refusing a capture where the burst never arrives.
 */
using Valvalin;
using Xunit;

public class LiveMonitorTests
{
    [Fact]
    public void VerifyModeRunsEveryStudioCheck()
    {
        string folder = TestAudio.Folder();
        Verification.Run(folder);
        string report = File.ReadAllText(Path.Combine(folder, "verification.json"));
        Assert.Contains("Live pitch: results are independent of device block boundaries and remain finite", report);
        Assert.Contains("Live monitor: dry input is preserved and bypass is exact stereo duplication", report);
        Assert.Contains("Calibration: silence cannot produce a false successful measurement", report);
    }
}

public class LiveMonitorRuleTests
{
    [Fact]
    public async Task ExternalMonitorStreamsTheQueuedInputInStereo()
    {
        var monitor = new LiveInputMonitor(-1, null, true, null, null);
        // Each 0x00, 0x40 pair is the little-endian 16-bit value 16384, half of full scale, so
        // every sample must read as .5.
        byte[] half = Enumerable.Range(0, 480).SelectMany(_ => new byte[] { 0x00, 0x40 }).ToArray();
        monitor.Enqueue(half); monitor.Enqueue(half);
        await monitor.FinishAsync();
        var read = new float[1920];
        // The two chunks of 480 mono samples become 960 stereo frames, the 1920 floats read back.
        Assert.Equal(read.Length, monitor.Stream.Read(read, 0, read.Length));
        Assert.All(read, v => Assert.Equal(.5f, v));
        Assert.Null(monitor.Error);
    }

    [Fact]
    public void TunerDelayStaysWithin32Milliseconds()
    {
        float[] click = new float[4800]; click[100] = 1;
        var output = new float[click.Length];
        new LivePitch(new PitchSettings(Strength: 1)).Process(click, output);
        int arrival = Array.IndexOf(output, output.Max());
        // A click at frame 100 must come out between 1 and 1536 frames later; 1536 frames is 32 ms
        // at 48 kHz.
        Assert.InRange(arrival - 100, 1, 48 * 32);
    }

    [Fact]
    public void TunedMonitorHoldsItsLevelAndPitchOnAHeldDetunedNote()
    {
        float[] note = TestAudio.Sine(432, 48000 * 2), tuned = new float[note.Length];
        new LivePitch(new PitchSettings(Strength: 1)).Process(note, tuned);
        double input = .3 / Math.Sqrt(2);
        // Thirty 2400-frame windows, 50 ms each, span 0.5 to 2 s; each level must stay within −3
        // to +1 dB of the input sine's RMS.
        var levels = Enumerable.Range(10, 30).Select(w => Math.Sqrt(tuned.Skip(w * 2400).Take(2400).Average(v => (double)v * v))).ToArray();
        Assert.All(levels, level => Assert.InRange(20 * Math.Log10(level / input), -3, 1));
        var pitches = MusicAnalysis.PitchTrack(tuned, 48000).Where(p => p.Seconds is > .5 and < 1.9).Select(p => TestAudio.Cents(p.Hertz, 440)).ToArray();
        Assert.NotEmpty(pitches);
        Assert.All(pitches, cents => Assert.InRange(cents, -5, 5));
    }

    [Fact]
    public void CalibrationRefusesACaptureWithoutTheBurst()
    {
        var random = new Random(3);
        float[] burst = Enumerable.Range(0, 512).Select(_ => (float)(random.NextDouble() * 2 - 1)).ToArray();
        float[] hum = TestAudio.Sine(50, 2912, .5);
        Assert.Throws<InvalidDataException>(() => LatencyCalibration.Estimate(burst, hum, 48000, 2400));
    }
}
