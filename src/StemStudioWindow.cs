/*
 * A window that splits one audio clip into four stems in the background, lets the user audition
 * them and hands them to the caller's commit callback when kept. All state lives in locals
 * captured by the button handlers. The `work` token source marks a separation in progress, `stems`
 * holds the latest results, and `saving` marks a pending commit. Separate must succeed before
 * Preview and Keep are enabled. The Closing handler blocks closing while either the separation or
 * the commit is in progress.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Threading; 
namespace Valvalin;

/// <summary>Stem studio: separates a clip into stems locally and previews them before they are kept.</summary>
public sealed class StemStudioWindow : Window
{
    readonly AudioEngine audio = new();

    public StemStudioWindow(MainWindow owner, AudioTrack source, string folder, Func<List<AudioTrack>, Task> commit)
    {
        // The owner is assigned only once it is loaded; owner resources are merged either way so
        // shared styles resolve.
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "SPECTRA / SEPARATE YOUR SOUND";
        Width = 900; Height = 670; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(32) };
        root.Children.Add(SoundDesignControls.Label("HEAR THE PARTS INSIDE.", 30));
        root.Children.Add(SoundDesignControls.Label(
            "Separate the selected audio into voice, drums, bass and other instruments. Processing stays on your CPU. Preview the results before adding them. The original clip is retained and muted; new stems start dry, before track effects.", 14));
        root.Children.Add(SoundDesignControls.Label("Selected: " + source.Name, 17));
        var progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Foreground = Brushes.Turquoise, Margin = new Thickness(0, 14, 0, 14) };
        root.Children.Add(progress);
        var choice = new ComboBox(); choice.Items.Add("All stems together");
        foreach (var n in StemSeparation.Names) choice.Items.Add(n);
        choice.SelectedIndex = 0; root.Children.Add(choice);
        var status = SoundDesignControls.Label("Local model-based separation · up to ten minutes per clip · can take several minutes and leave bleed or artifacts. Uses Open-Unmix HQ; results need listening.", 12);
        root.Children.Add(status);
        var row = new WrapPanel();
        var separate = new Button { Content = "Separate this audio" };
        var hear = new Button { Content = "▶ Preview stems", IsEnabled = false };
        var stop = new Button { Content = "■ Stop" }; var keep = new Button { Content = "Keep separated tracks", IsEnabled = false };
        var cancel = new Button { Content = "Cancel separation", IsEnabled = false };
        // These locals are shared by every handler below, and a new run replaces `stems`
        // wholesale.
        List<AudioTrack> stems = []; CancellationTokenSource? work = null; var saving = false;
        separate.Click += async (_, _) =>
        {
            // A non-null `work` means a run is active, so repeat clicks are ignored.
            if (work != null) return;
            work = new CancellationTokenSource();
            separate.IsEnabled = hear.IsEnabled = keep.IsEnabled = false;
            cancel.IsEnabled = true;
            try
            {
                // Playback stops so an old preview does not keep running while stems are
                // regenerated.
                audio.StopPlayback(); 
                status.Text = "Separating locally… Your source recording is unchanged.";
                var files = await Task.Run(() => StemSeparation.Separate(source, folder,
                    v => Dispatcher.InvokeAsync(() => {
                        progress.Value = v;
                        status.Text = $"Separating locally · {v:P0}";
                    }), work.Token), work.Token);
                // Each file index selects both the stem name and a colour, so file 0 gets
                // `Names[0]` and the first colour. Every stem keeps the source's position, gain
                // and pan.
                stems = files.Select((file, i) => new AudioTrack {
                    File = file, Name = source.Name + " / " + StemSeparation.Names[i], Position = source.Position,
                    Gain = source.Gain, Pan = source.Pan,
                    Color = new[] { "#F397CD", "#F5B37A", "#9B94F8", "#6CE8D9" } [i]
                }).ToList();
                // Inspection runs off the UI thread before Preview and Keep become available.
                await Task.Run(() => { foreach (var stem in stems) AudioFiles.Inspect(stem); });
                hear.IsEnabled = keep.IsEnabled = true;
                status.Text = "Four stem files are ready. Compare them before Keep. Original audio stays retained.";
            }
            catch (OperationCanceledException) { status.Text = "Separation canceled. Your original audio is unchanged."; }
            catch (Exception ex) {
                status.Text = ex.Message;
            }
            finally { work.Dispose(); work = null; separate.IsEnabled = true; cancel.IsEnabled = false; }
        };
        cancel.Click += (_, _) => work?.Cancel();
        hear.Click += async (_, _) => {
            try {
                audio.StopPlayback();
                var preview = stems.Select(ClipEdits.Copy).ToList();
                for (var i = 0; i < preview.Count; i++)
                {
                    preview[i].Position = 0;
                    // Combo index 0 plays every stem. Index 2 selects `Names[1]`, so only
                    // `preview[1]` is left unmuted.
                    preview[i].Mute = choice.SelectedIndex > 0 && choice.SelectedIndex != i + 1;
                }
                await audio.PlayAsync(new Session { Tracks = preview }, 0, -1, false);
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        stop.Click += (_, _) => audio.StopPlayback();
        keep.Click += async (_, _) => {
            // Keep proceeds only with exactly four stems and no commit already running.
            if (stems.Count != 4 || saving) return;
            saving = true;
            try {
                audio.StopPlayback();
                await commit(stems);
                // `saving` is cleared before Close, otherwise the Closing handler would veto this
                // close.
                saving = false;
                Close();
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { saving = false; }
        };
        foreach (var b in new UIElement[] { separate, cancel, hear, stop, keep }) row.Children.Add(b);
        root.Children.Add(row);
        Closing += (_, e) => {
            // Closing during separation requests cancellation and keeps the window open. A later
            // close succeeds once the finally block has cleared `work`.
            if (work != null) { e.Cancel = true; work.Cancel(); }
            if (saving) e.Cancel = true;
        };
        // The audio engine is disposed only after the window has actually closed.
        Closed += (_, _) => audio.Dispose();
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}
