/*
 * Builds a window around a NativePluginEditorHost for one PluginJob, sized to fit the host plus
 * room for the header and button bar within the screen work area. Reply stays at its defaults
 * unless the keep button is pressed, which copies the plugin's state and parameters into it before
 * closing. Cancel or any other close leaves Reply untouched, and every close disposes the host.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

/// <summary>Shows an isolated VST3 plugin editor and returns its settings only when the user keeps them.</summary>
public sealed class NativePluginEditorWindow : Window
{
    public PluginEditorReply Reply { get; } = new();

    public NativePluginEditorWindow(MainWindow resources, PluginJob job)
    {
        // Merging the main window's dictionary lets this window resolve the same styles and
        // resources as the main window.
        Resources.MergedDictionaries.Add(resources.Resources);
        Title = "ISOLATED VST3 / " + Path.GetFileNameWithoutExtension(job.Module);
        var host = new NativePluginEditorHost(job);
        // The host width plus 48 pixels of margin is capped at the work area minus 35; for
        // example, an 800-wide host gives 848 unless the screen is narrower.
        Width = Math.Min(SystemParameters.WorkArea.Width - 35, host.Width + 48);
        Height = Math.Min(SystemParameters.WorkArea.Height - 35, host.Height + 150);
        MinWidth = 650; MinHeight = 450; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new DockPanel { Margin = new Thickness(16) };
        var header = SoundDesignControls.Label("VALVALIN / ISOLATED PLUGIN EDITOR\n" + Path.GetFileName(job.Module) + " · settings are returned only when you keep them.", 13);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var bar = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var cancel = new Button { Content = "Cancel / keep existing settings" }; cancel.Click += (_, _) => Close(); bar.Children.Add(cancel);
        // Reply is filled before Close because the Closed handler disposes the host, so reading it
        // afterwards would reach a disposed host.
        var keep = new Button { Content = "Keep these plugin parameters" }; keep.Click += (_, _) => { Reply.StateBase64 = host.ReadState(); Reply.Parameters = host.ReadParameters(); Reply.Applied = true; Close(); }; bar.Children.Add(keep);
        DockPanel.SetDock(bar, Dock.Bottom); root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = host, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        StudioChrome.Apply(this, root, resources.CinematicMotionMode);
        Closed += (_, _) => host.Dispose();
    }
}
