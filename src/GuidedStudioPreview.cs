/*
 * Renders one studio tool to a PNG without showing it. A main window is built and, unless the tool
 * is "empty", its production session is prepared. The requested tool window is then built over it.
 * Its content, or the main window's for "focus" and "empty", is laid out at the window's size,
 * drawn into a bitmap and saved to the output path. Afterwards the tool window is closed and
 * ClosePreview is called on the main window.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace Valvalin;

/// <summary>Renders a chosen studio tool window to a PNG preview image.</summary>
public static class GuidedStudioPreview {
    public static async Task RenderAsync(string output, string tool) {
        var owner = new MainWindow();
        // Many tools below read ProductionVisualSession and its Tracks[0], so they rely on this
        // step; an "empty" render shows the main window without it.
        if (tool != "empty") await owner.PrepareProductionVisualAsync();
        // An unknown name throws before anything is drawn; "focus" and "empty" build no tool
        // window, so the main window is rendered instead.
        Window? window = tool switch {
            "rack" => new NativeRackWindow(owner, owner.ProductionVisualSession, owner.ProductionVisualSession.Tracks[0]),
            "beat" => new BeatStudioWindow(owner, owner.ProductionVisualSession.Bpm, null),
            "synth" => new SoundDesignWindow(owner, new() { Instrument = "VALVALIN Synth" }),
            "sampler" => new SoundDesignWindow(owner, new() { Instrument = "VALVALIN Sampler", Sampler = new() }),
            "drum" => new DrumPadWindow(owner, 0, new()),
            "midi" => new MidiEditorWindow(owner, null, owner.ProductionVisualSession.Bpm),
            "mix" => new MixDeskWindow(owner, owner.ProductionVisualSession),
            "producer" => new ProducerWindow(owner, owner.ProductionVisualSession, owner.ProductionVisualSession.Tracks[0].Id, owner.SessionMediaFolder, _ => Task.CompletedTask),
            "master" => new MasterStudioWindow(owner, owner.ProductionVisualSession),
            "chain" => new LiveChainWindow(owner, new(), null),
            "plugins" => new PluginStudioWindow(owner, owner.SessionMediaFolder, owner.ProductionVisualSession.Tracks[0], owner.ProductionVisualSession.Bpm, false, "", "", []),
            "setup" => new StudioSettingsWindow(owner, owner.ProductionVisualSession, false, false, false, false, true, null, false, "", 0, false, null, null),
            "automation" => new AutomationEditorWindow(owner, owner.ProductionVisualSession.Tracks[0]),
            "comp" => new CompEditorWindow(owner, owner.ProductionVisualSession.Tracks),
            "markers" => new MarkersWindow(owner, owner.ProductionVisualSession),
            "vault" => new RecordingRecoveryWindow(owner, Array.Empty<RecordingCheckpoint>()),
            "portal" => new BeatPortalWindow(owner, (_, _) => Task.CompletedTask),
            "starter" => new SongStarterWindow(owner, (_, _, _, _, _) => Task.CompletedTask),
            "library" => new SoundLibraryWindow(owner, (_, _) => Task.CompletedTask),
            "coach" => new SongCoachWindow(owner, owner.ProductionVisualSession),
            "keys" => new MidiCaptureWindow(owner, owner.ProductionVisualSession.Bpm),
            "tempo" => new TempoMapWindow(owner, owner.ProductionVisualSession, (_, _, _) => Task.CompletedTask),
            "warp" => new BeatFitWindow(owner, owner.ProductionVisualSession, owner.ProductionVisualSession.Tracks[0], owner.SessionMediaFolder, _ => Task.CompletedTask),
            "stems" => new StemStudioWindow(owner, owner.ProductionVisualSession.Tracks[0], owner.SessionMediaFolder, _ => Task.CompletedTask),
            "arrival" => new ExportArrivalWindow(owner, owner.ProductionVisualSession.Tracks[0].File, null),
            "focus" => null,
            "empty" => null,
            _ => throw new ArgumentException("Unknown studio tool.")
        };
        // Focus mode is set before layout so the image shows it.
        if (tool == "focus") owner.PrepareFocusPreview();
        var root = window ?? owner;
        double width = root.Width, height = root.Height;
        // The window is never shown, so its content is measured and arranged here at the window's
        // Width and Height; without this it has no layout to draw.
        var content = (FrameworkElement)root.Content!;
        content.Measure(new(width, height));
        content.Arrange(new(0, 0, width, height));
        content.UpdateLayout();
        // At 96 DPI one layout unit is one pixel, so the image is width by height pixels, with
        // fractions cut off by the casts.
        var bitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var folder = Path.GetDirectoryName(output);
        // A bare file name has no folder part, so nothing is created.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var stream = File.Create(output);
        encoder.Save(stream);
        window?.Close();
        owner.ClosePreview();
    }
}
