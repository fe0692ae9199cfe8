namespace Valvalin;

/// <summary>A live VST3 chain run in a worker process (issue 3 writes it).</summary>
public sealed class LivePluginChain : IDisposable
{
    static Exception Missing => new NotImplementedException("LivePluginChain is not written yet.");
    public LivePluginChain(LivePluginSettings settings, bool realtime) => throw Missing;
    public int LatencySamples => throw Missing;
    public string? Error => throw Missing;
    public void Prepare() => throw Missing;
    public void Process(float[] stereo, int frames, float[]? sidechain = null) => throw Missing;
    public void Seek(double seconds) => throw Missing;
    public void Dispose() { }
}

public static class LivePluginWorker
{
    public static void Run(string request) => throw new NotImplementedException("LivePluginWorker is not written yet.");
}
