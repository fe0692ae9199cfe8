using System.Windows;

namespace Valvalin;

/// <summary>The studio window (issue 5 writes it).</summary>
public sealed class MainWindow : Window
{
    static Exception Missing => new NotImplementedException("The studio window (MainWindow) is not written yet.");
    public MainWindow() => throw Missing;
    public int CinematicMotionMode => throw Missing;
    public string SessionMediaFolder => throw Missing;
    public string SelectedInputName => throw Missing;
    public Session ProductionVisualSession => throw Missing;
    public Task PrepareProductionVisualAsync() => throw Missing;
    public void ClosePreview() => throw Missing;
    public void PrepareFocusPreview() => throw Missing;
    public void ShowOpening(double seconds) => throw Missing;
    public Task CreateDemoAsync() => throw Missing;
    public Task<Window> CreatePitchVisualPreviewAsync(string audioFile) => throw Missing;
    public Task RestoreAfterUpdateAsync(string token) => throw Missing;
}
