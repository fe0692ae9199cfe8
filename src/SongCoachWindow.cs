/*
 * Builds a window in code where the user writes or picks a request, sends it with a short summary
 * of the session to LocalSongCoach.DraftAsync, and shows the returned text read-only. The
 * CancellationTokenSource in work marks a draft in progress: while it is set, a second start is
 * ignored, Cancel signals it and closing the window is held back. The session is only read, never
 * changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

public sealed class SongCoachWindow : Window
{
    public SongCoachWindow(MainWindow owner, Session session)
    {
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "MUSE / LOCAL SONG COACH";
        Width = 940; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(28) };
        var top = new StackPanel();
        top.Children.Add(SoundDesignControls.Label("YOUR IDEA. MORE POSSIBILITIES.", 29));
        top.Children.Add(SoundDesignControls.Label("Ask for song structure, chord ideas, a lyric draft or a simple explanation. A small text model runs locally on your CPU. Drafts can be wrong; review them. It does not listen to audio or edit the project.", 13));
        var request = new TextBox { AcceptsReturn = true, MinHeight = 90, TextWrapping = TextWrapping.Wrap, Text = "Suggest a verse and chorus plan for this song." };
        top.Children.Add(request);
        var prompts = new WrapPanel();
        foreach (var p in new[] { "Suggest a verse and chorus plan for this song.", "Explain how to record my first vocal in VALVALIN.", "Draft an original four-line chorus about finding my own way.", "Suggest a simple chord progression and explain it." })
        {
            string value = p;
            // Labels come from the prompt's wording, tested in this order: Draft, then chord, then
            // record, otherwise Song plan.
            var prompt = new Button { Content = p.StartsWith("Draft") ? "Lyric draft" : p.Contains("chord") ? "Chord ideas" : p.Contains("record") ? "Recording help" : "Song plan", Margin = new Thickness(0, 10, 8, 10) };
            prompt.Click += (_, _) => request.Text = value;
            prompts.Children.Add(prompt);
        }
        top.Children.Add(prompts);
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var draft = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 16, Padding = new Thickness(20) };
        var bottom = new StackPanel();
        var status = SoundDesignControls.Label("LOCAL MODEL · OPTIONAL · NO PROMPT OR AUDIO UPLOAD", 12);
        bottom.Children.Add(status);
        var buttons = new WrapPanel();
        var create = new Button { Content = "Draft with local AI", Background = new SolidColorBrush(Color.FromRgb(58, 48, 111)) };
        var cancel = new Button { Content = "Cancel draft", IsEnabled = false };
        var copy = new Button { Content = "Copy draft" };
        CancellationTokenSource? work = null;
        create.Click += async (_, _) =>
        {
            // work stays non-null for the whole draft, so extra clicks before the buttons disable
            // do nothing.
            if (work != null) return;
            work = new CancellationTokenSource();
            // Inputs stay disabled until the finally block re-enables them and disposes work.
            request.IsEnabled = prompts.IsEnabled = create.IsEnabled = false; cancel.IsEnabled = true;
            // The context carries name, tempo, key, clip count and at most twelve marker names; no
            // audio is passed.
            try { status.Text = "Drafting locally… Your song stays unchanged."; var context = $"Song: {session.Name}; {session.Bpm:0.##} BPM; estimated key {session.Key}; {session.Tracks.Count} clips; sections {string.Join(", ", session.Markers.Take(12).Select(m => m.Name))}."; draft.Text = await LocalSongCoach.DraftAsync(request.Text, context, work.Token); status.Text = "DRAFT READY · Review before using. No project edits were made."; }
            catch (OperationCanceledException) { status.Text = "Draft canceled. Your song is unchanged."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { work.Dispose(); work = null; request.IsEnabled = prompts.IsEnabled = create.IsEnabled = true; cancel.IsEnabled = false; }
        };
        // Cancel only signals the token; cleanup runs in the Click handler's finally once
        // DraftAsync stops.
        cancel.Click += (_, _) => work?.Cancel();
        // An empty draft is not copied, so the clipboard keeps its contents.
        copy.Click += (_, _) => { if (draft.Text != "") Clipboard.SetText(draft.Text); };
        buttons.Children.Add(create); buttons.Children.Add(cancel); buttons.Children.Add(copy); bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        root.Children.Add(draft);
        Closing += (_, e) => { if (work != null)
            {
                // Closing during a draft is refused and the draft cancelled; the user closes again
                // once the finally block has cleared work.
                e.Cancel = true;
                work.Cancel();
            } };
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}
