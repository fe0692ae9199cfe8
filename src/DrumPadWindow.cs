/*
 * Lets the user edit one drum pad on a private copy: sliders and a sample panel change the copy,
 * "Hear this pad" renders it alone to a WAV file and plays it, and "Keep pad sound" closes with
 * DialogResult true. The caller reads the edited result from Pad. Each setting change stops any
 * preview playing. Closing the window marks it closed and disposes the audio engine, so a render
 * that finishes afterwards is not played.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Valvalin;

public sealed class DrumPadWindow : Window
{
    /// <summary>
    /// Set by the Closed handler and checked after the background render, because the audio engine
    /// has been disposed by then.
    /// </summary>
    bool windowClosed;
    readonly MainWindow studio;
    /// <summary>
    /// Index of the voice being edited, used to pick its name and root note from BeatStudio.
    /// </summary>
    readonly int voice;
    readonly AudioEngine audio = new();
    readonly StackPanel body = new();
    readonly TextBlock status = SoundDesignControls.Label(
        "Keep the original synthesized drum, or load and crop your own sample.",
        12
    );
    /// <summary>
    /// Reassigned on every Build, so the button handlers always read the panel that is currently
    /// shown.
    /// </summary>
    SampleVoicePanel sample = null!;

    public DrumPad Pad { get; }

    public DrumPadWindow(MainWindow owner, int index, DrumPad source)
    {
        studio = owner;
        voice = index;
        // A JSON round trip builds a separate DrumPad, so slider edits never reach the caller's
        // source unless it takes Pad after the dialog is accepted.
        Pad = JsonSerializer.Deserialize<DrumPad>(JsonSerializer.Serialize(source))!;
        // WPF throws if Owner is set to a window that has not been shown yet, so ownership is only
        // linked once the main window is loaded.
        if (owner.IsLoaded)
            Owner = owner;
        // Merging the main window's resources gives these controls the same styles.
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = $"DRUM SOUND / {BeatStudio.Voices[index]}";
        Width = 850;
        Height = 720;
        MinWidth = 700;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(24) };
        var header = SoundDesignControls.Label(
            $"VALVALIN / {BeatStudio.Voices[index]} SOUND",
            27
        );
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel();
        footer.Children.Add(status);
        var actions = new WrapPanel();
        var play = new Button { Content = "▶ Hear this pad" };
        play.Click += async (_, _) =>
        {
            try
            {
                sample.Read();
                Pad.Validate();
                // The preview project repeats once and holds only this pad, with a single step set
                // to 100 at index * 16 of the first page; for voice 2 that is step 32.
                var project = new BeatProject { Repeats = 1 };
                project.Pads[index] = Pad;
                project.Pages[0].Steps[index * 16] = 100;
                var pattern = project.ToMidi();
                var file = Path.Combine(
                    studio.SessionMediaFolder,
                    $"Pad-preview-{Guid.NewGuid():N}.wav"
                );
                // Rendering at tempo 120 runs off the UI thread, to a file named with a fresh GUID
                // in the session media folder so previews do not overwrite each other.
                await Task.Run(() =>
                    MidiStudio.Render(pattern, 120, file)
                );
                // The window may have closed during the render, and its audio engine is then
                // disposed.
                if (windowClosed)
                    return;
                var track = new AudioTrack { File = file };
                AudioFiles.Inspect(track);
                var test = new Session { Tracks = new() { track } };
                await audio.PlayAsync(test, 0, -1);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
        actions.Children.Add(play);
        var stop = new Button { Content = "■ Stop" };
        stop.Click += (_, _) => audio.StopPlayback();
        actions.Children.Add(stop);
        var done = new Button { Content = "Keep pad sound" };
        // Read and Validate run before DialogResult is set, so a failing check keeps the window
        // open and shows its message instead.
        done.Click += (_, _) =>
        {
            try
            {
                sample.Read();
                Pad.Validate();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        };
        actions.Children.Add(done);
        footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(
            new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        );
        Build();
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
        Closed += (_, _) =>
        {
            windowClosed = true;
            audio.Dispose();
        };
    }

    /// <summary>
    /// Clears and rebuilds all editing controls from the current Pad, so it must run again whenever
    /// Pad.Sample is replaced.
    /// </summary>
    void Build()
    {
        body.Children.Clear();
        var useOriginal = new Button { Content = "Use original synthesized drum" };
        useOriginal.Click += (_, _) =>
        {
            audio.StopPlayback();
            // A fresh SampleVoice keyed to this voice's note drops any loaded sample, and the
            // rebuild binds a new panel to it.
            Pad.Sample = new SampleVoice { RootNote = BeatStudio.Notes[voice] };
            Build();
        };
        body.Children.Add(useOriginal);
        // Every slider and the sample panel call this, so a preview never keeps playing settings
        // that are out of date.
        void Changed()
        {
            audio.StopPlayback();
            status.Text = "Pad sound changed. Preview when ready.";
        }
        var main = new UniformGrid { Columns = 2 };
        // Ranges: level 0 to 2, pan -1 to 1, transpose -24 to 24 semitones, decay 0.05 to 4.
        SoundDesignControls.Slider(main, Pad, nameof(Pad.Gain), "Pad level", 0, 2, Changed);
        var advancedPanel = new StackPanel();
        SoundDesignControls.Slider(advancedPanel, Pad, nameof(Pad.Pan), "Pan", -1, 1, Changed);
        SoundDesignControls.Slider(advancedPanel, Pad, nameof(Pad.Tune), "Transpose", -24, 24, Changed, "st");
        SoundDesignControls.Slider(main, Pad, nameof(Pad.Decay), "Drum decay / sample hold", 0.05, 4, Changed);
        body.Children.Add(main);
        body.Children.Add(SoundDesignControls.Advanced(advancedPanel, "Advanced · pan & tuning"));
        sample = new SampleVoicePanel(studio, this, Pad.Sample, Changed);
        body.Children.Add(sample);
    }
}
