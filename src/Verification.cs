namespace Valvalin;

/// <summary>The --verify self-checks (issue 6 writes it).</summary>
public static class Verification
{
    public static void Run(string folder) => throw new NotImplementedException("Verification is not written yet.");
}

/// <summary>Edits a track's built-in rack (issue 6 writes it).</summary>
public sealed class NativeRackWindow : System.Windows.Window
{
    public NativeRackWindow(MainWindow owner, Session session, AudioTrack track) => throw new NotImplementedException("NativeRackWindow is not written yet.");
}

/// <summary>Lists unfinished takes and repairs one (issue 5 writes it).</summary>
public sealed class RecordingRecoveryWindow : System.Windows.Window
{
    public RecordingRecoveryWindow(MainWindow owner, IEnumerable<RecordingCheckpoint> pending) => throw new NotImplementedException("RecordingRecoveryWindow is not written yet.");
}
