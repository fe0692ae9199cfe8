using NAudio.Wave;

namespace Valvalin;

/// <summary>Live input monitoring (issue 4 writes it).</summary>
public sealed class LiveInputMonitor : IDisposable
{
    static Exception Missing => new NotImplementedException("LiveInputMonitor is not written yet.");
    public LiveInputMonitor(int outputDevice, PitchSettings? tuning, bool external, TrackEffects? rack, LivePluginSettings? plugins) => throw Missing;
    public ISampleProvider Stream => throw Missing;
    public string? Error => throw Missing;
    public void Enqueue(byte[] pcm) => throw Missing;
    public Task FinishAsync() => throw Missing;
    public void Dispose() { }
}

public sealed class LiveMonitorProcessor
{
    public LiveMonitorProcessor(PitchSettings? tuning, TrackEffects? rack, LivePluginSettings? plugins) => throw new NotImplementedException("LiveMonitorProcessor is not written yet.");
    public void Process(float[] mono, float[] stereo) => throw new NotImplementedException();
}

public sealed class LivePitch
{
    public LivePitch(PitchSettings settings) => throw new NotImplementedException("LivePitch is not written yet.");
    public void Process(ReadOnlySpan<float> input, Span<float> output) => throw new NotImplementedException();
}

public static class LatencyCalibration
{
    public static double Estimate(float[] burst, float[] capture, int rate, int maxLag) => throw new NotImplementedException("LatencyCalibration is not written yet.");
}
