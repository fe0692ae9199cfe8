namespace Valvalin;

/// <summary>One-shot VST3 jobs in an isolated process (issue 3 writes it).</summary>
public static class VstPlugins
{
    static Exception Missing => new NotImplementedException("VstPlugins is not written yet.");
    public static Task<string> RunIsolatedAsync(PluginJob job, string folder, CancellationToken cancellation = default) => throw Missing;
    public static void RunWorker(PluginJob job, string output) => throw Missing;
    public static string DisplayIdentity(string module) => throw Missing;
}

public static class VstVerification
{
    public static Task RunAsync(string folder, string module) => throw new NotImplementedException("VstVerification is not written yet.");
}
