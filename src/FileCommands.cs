/*
 * Shows a finished export: its name and full path, playback of the saved file, and a button that
 * opens its folder in the system shell. A working flag guards the async play handler, ignoring
 * repeat clicks and cancelling close until it ends. The window's audio engine is disposed when it
 * closes. Errors from playback or from opening the folder show in the status line rather than
 * escaping.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

public static class StudioFiles
{
    public static void OpenFolder(string folder)
    {
        // The path is made absolute and checked first, so a missing folder gives a clear message
        // instead of a shell failure.
        var full = Path.GetFullPath(folder);
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException("This sound folder is not available.");
        // UseShellExecute hands the folder to the operating system shell, which opens it in the
        // default file browser.
        Process.Start(new ProcessStartInfo(full)
        {
            UseShellExecute = true
        });
    }
}

public sealed class ExportArrivalWindow : Window
{
    readonly AudioEngine audio = new();
    bool working;

    public ExportArrivalWindow(MainWindow owner, string file, Window? parent = null)
    {
        // Ownership goes to the optional parent, or else the main window, and only once that
        // window is loaded.
        if ((parent ?? owner).IsLoaded)
            Owner = parent ?? owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "THE RELEASE / YOUR FINISHED SOUND";
        Width = 820;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(40) };
        panel.Children.Add(SoundDesignControls.Label("YOU MADE SOMETHING.", 32));
        panel.Children.Add(
            SoundDesignControls.Label("Your finished audio is saved.", 17)
        );
        panel.Children.Add(new CinematicWordmark {
            Height = 100
        });
        panel.Children.Add(SoundDesignControls.Label(Path.GetFileName(file), 22));
        var path = new TextBox
        {
            Text = Path.GetFullPath(file),
            IsReadOnly = true
        };
        panel.Children.Add(path);
        var status = SoundDesignControls.Label(
            "Play the saved export or open its folder. Save the project too if you want to return to your editable song.",
            12
        );
        panel.Children.Add(status);
        var actions = new WrapPanel();
        var play = new Button { Content = "▶ Hear my finished song" };
        play.Click += async (_, _) =>
        {
            // Ignores clicks while a previous inspect and play is still pending.
            if (working)
                return;
            working = true;
            try
            {
                var track = new AudioTrack { File = file };
                // Inspecting the file runs on a worker thread so the window stays responsive.
                await Task.Run(() => AudioFiles.Inspect(track));
                await audio.PlayAsync(new Session { Tracks = new() { track } }, 0, -1);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
            finally
            {
                working = false;
            }
        };
        actions.Children.Add(play);
        var stop = new Button { Content = "■ Stop" };
        stop.Click += (_, _) => audio.StopPlayback();
        actions.Children.Add(stop);
        var folder = new Button { Content = "Open exported file folder" };
        folder.Click += (_, _) =>
        {
            try
            {
                StudioFiles.OpenFolder(
                    Path.GetDirectoryName(file)!
                );
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
        actions.Children.Add(folder);
        panel.Children.Add(actions);
        Closed += (_, _) => audio.Dispose();
        // Closing is cancelled while playback is being started, so the engine is not disposed
        // under a pending call.
        Closing += (_, e) => { if (working) e.Cancel = true; };
        StudioChrome.Apply(this, panel, owner.CinematicMotionMode);
    }
}
