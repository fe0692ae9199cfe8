/*
 * Runs producer tasks (take analysis, strongest take, comp, phrase splitting, vocal cleanup,
 * double alignment and review markers) against a private copy of a session, and lets the user keep
 * the result. Every button task goes through Run, which allows one operation at a time, disables
 * the inputs and creates the cancellation source that the background work reads. Each task builds
 * a candidate session and passes it to Ready, which stores it as the preview and enables Keep. Any
 * change to the inputs calls Invalidate, which drops the preview. Keep hands a copy of the preview
 * to the commit callback and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

public sealed class ProducerWindow : Window
{
    private readonly ProductionVisual field = new();
    private readonly StackPanel cleanupControls = new();
    /// <summary>
    /// Cloned once in the constructor; every task reads from this snapshot, so the tasks never
    /// change the session that was passed in.
    /// </summary>
    private readonly Session original;
    private readonly MainWindow studio;
    private readonly string folder;
    /// <summary>
    /// Callback that receives the kept session; it is awaited before the window closes.
    /// </summary>
    private readonly Func<Session, Task> commit;
    private readonly AudioEngine audition = new();
    private readonly ComboBox target = new() { Width = 280 };
    private readonly ComboBox reference = new() { Width = 280 };
    private readonly ListBox reports = new()
    { MinHeight = 140, Background = new SolidColorBrush(Color.FromRgb(12, 22, 37)), Foreground = Brushes.LightCyan };
    /// <summary>
    /// Filled by Analyze in the order of the audio clips; Ensure compares its count with the number
    /// of audio clips to decide whether to analyze again.
    /// </summary>
    private readonly List<TakeAssessment> analyses = new();
    private readonly RestorationOptions cleanup = new();
    private readonly TextBlock status = new() { Foreground = Brushes.LightCyan, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox request = new() { Text = "Find the strongest take" };
    private readonly List<Button> actions = new();
    private readonly Button apply = new() { Content = "Keep this preview", IsEnabled = false };
    /// <summary>
    /// Exists only while Run is executing; background tasks read its token, and the Cancel button
    /// and window closing cancel it.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// Candidate result waiting for approval; null means there is nothing to audition or keep.
    /// </summary>
    private Session? preview;
    /// <summary>
    /// busy blocks re-entry into Run; closed stops finished tasks from updating the UI after the
    /// window has closed.
    /// </summary>
    private bool busy, closed;
    /// <summary>
    /// Parses the two profile boxes into cleanup; assigned in the constructor because it captures
    /// those local text boxes.
    /// </summary>
    private readonly Action readProfile;

    public ProducerWindow(MainWindow owner, Session session, string selected, string directory, Func<Session, Task> accept)
    {
        studio = owner; original = ProjectStore.Clone(session); folder = directory; commit = accept;
        // Owner is set only if the main window is already loaded.
        if (owner.IsLoaded)
        {
            Owner = owner;
        }
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "PRODUCER / SESSION INTELLIGENCE"; Width = 1100; Height = 880; MinWidth = 850; MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        DockPanel root = new() { Margin = new Thickness(24) };
        StackPanel left = new();
        left.Children.Add(SoundDesignControls.Label("VALVALIN / PRODUCER", 29));
        left.Children.Add(SoundDesignControls.Label("1  Select your voice recording.  2  Analyze takes or preview cleanup.  3  Listen to Original and Preview, then keep what helps. Scores offer technical guidance; your ears decide.", 12));
        WrapPanel selector = new();
        foreach (AudioTrack track in session.Tracks)
        {
            Choice choice = new(track.Id, track.Name);
            target.Items.Add(choice); reference.Items.Add(choice);
        }
        // If no clip has the requested id, the first clip is chosen; with no tracks the selection
        // stays null and Selected throws.
        target.SelectedItem = target.Items.Cast<Choice>().FirstOrDefault(c => c.Id == selected)
            ?? target.Items.Cast<Choice>().FirstOrDefault();
        // The reference defaults to the second clip so that it differs from the usual target; with
        // one track it matches the target and Align refuses.
        reference.SelectedIndex = reference.Items.Count > 1 ? 1 : 0;
        selector.Children.Add(SoundDesignControls.Label("Work on", 12));
        selector.Children.Add(target); left.Children.Add(selector);
        StackPanel expertInputs = new();
        expertInputs.Children.Add(SoundDesignControls.Label("Alignment reference", 12));
        expertInputs.Children.Add(reference); expertInputs.Children.Add(request);
        WrapPanel expertTasks = new();
        expertInputs.Children.Add(expertTasks);
        WrapPanel tasks = new(); Task("Analyze session", Analyze); Task("Run request", RunRequest); Task("Strongest take", Strongest);
        Task("Suggested comp", Comp); Task("Separate phrases", Phrases);
        Task("Mark review points", Markers); Task("Vocal cleanup", Clean); Task("Align double", Align);
        left.Children.Add(tasks);
        left.Children.Add(SoundDesignControls.Advanced(expertInputs, "Advanced · comp, timing, markers & commands"));
        left.Children.Add(reports);
        DockPanel.SetDock(left, Dock.Top); root.Children.Add(left);

        StackPanel bottom = new(); bottom.Children.Add(status);
        WrapPanel buttons = new(); Button before = new() { Content = "▶ Original" };
        // Playback also goes through Run, so a task cannot start while a clip plays; these play
        // buttons are not in actions, so they stay enabled, but Run ignores their clicks while
        // busy.
        before.Click += async (_, _) => await Run(() => audition.PlayAsync(ProjectStore.Clone(original), 0, -1)); buttons.Children.Add(before);
        Button after = new() { Content = "▶ Preview" };
        after.Click += async (_, _) => await Run(() => preview == null ? System.Threading.Tasks.Task.CompletedTask : audition.PlayAsync(ProjectStore.Clone(preview), 0, -1)); buttons.Children.Add(after);
        Button stop = new() { Content = "■ Stop" }; stop.Click += (_, _) => audition.StopPlayback(); buttons.Children.Add(stop);
        Button halt = new() { Content = "Cancel analysis" };
        halt.Click += (_, _) => work?.Cancel();
        buttons.Children.Add(halt);
        apply.Click += async (_, _) =>
        {
            // Commit runs inside Run, so busy is set during the awaited commit; the Closing
            // handler still allows Close because preview is not null.
            if (!busy && preview != null)
                await Run(async () => { await commit(ProjectStore.Clone(preview!)); Close(); });
        };
        buttons.Children.Add(apply);
        bottom.Children.Add(buttons); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);

        StackPanel controls = cleanupControls;
        StackPanel right = new();
        right.Children.Add(field);
        controls.Children.Add(SoundDesignControls.Label("Vocal cleanup · audition quiet consonants before approving", 16));
        SoundDesignControls.Slider(controls, cleanup, nameof(cleanup.NoiseReduction), "Spectral noise reduction", 0, 1, Invalidate);
        SoundDesignControls.Slider(controls, cleanup, nameof(cleanup.BreathReduction), "Breath-candidate attenuation", 0, 1, Invalidate);
        CheckBox clicks = new() { Content = "Repair isolated click spikes", IsChecked = true };
        clicks.Click += (_, _) => { cleanup.RemoveClicks = clicks.IsChecked == true; Invalidate(); };
        controls.Children.Add(clicks);
        controls.Children.Add(SoundDesignControls.Label("Noise-only profile interval in clip seconds · -1 means estimate quiet frames", 11));
        WrapPanel range = new();
        TextBox start = new() { Text = "-1", Width = 110 }, end = new() { Text = "-1", Width = 110 };
        // Editing the profile bounds invalidates the preview; the text is parsed only when Clean
        // runs.
        start.TextChanged += (_, _) => Invalidate(); end.TextChanged += (_, _) => Invalidate();
        range.Children.Add(start); range.Children.Add(end); controls.Children.Add(range);
        readProfile = () => { cleanup.ProfileStart = double.Parse(start.Text, System.Globalization.CultureInfo.InvariantCulture); cleanup.ProfileEnd = double.Parse(end.Text, System.Globalization.CultureInfo.InvariantCulture); };
        right.Children.Add(SoundDesignControls.Advanced(controls, "Advanced · cleanup strength & noise profile"));
        root.Children.Add(new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
        target.SelectionChanged += (_, _) => Invalidate();
        reference.SelectionChanged += (_, _) => Invalidate();
        // Closing the window cancels running work and disposes the audio engine; closed makes
        // pending tasks return without touching the UI.
        Closed += (_, _) => { closed = true; work?.Cancel(); audition.Dispose(); };
        // Closing is refused while a task runs without a preview; the running work is cancelled
        // instead, so a second close attempt can succeed.
        Closing += (_, e) => { if (busy && preview == null) { e.Cancel = true; work?.Cancel(); } };
        status.Text = "Choose a clip or grouped take. Analyze before comparing takes; all previews preserve source files.";
        void Task(string name, Func<Task> action)
        {
            Button button = new() { Content = name };
            button.Click += async (_, _) => await Run(action);
            actions.Add(button);
            // Only three tasks are shown directly; the others go into the Advanced panel next to
            // the reference and request inputs.
            if (name is "Analyze session" or "Strongest take" or "Vocal cleanup") tasks.Children.Add(button); else expertTasks.Children.Add(button);
        }
    }

    /// <summary>
    /// Any task that needs a target throws here if nothing is selected; Run shows the message as
    /// the status.
    /// </summary>
    private string Selected => (target.SelectedItem as Choice)?.Id ?? throw new InvalidOperationException("Choose an audio clip first.");
    /// <summary>
    /// Called on any input change, because the preview no longer matches the settings; it also
    /// stops playback of the old preview.
    /// </summary>
    private void Invalidate() { preview = null; apply.IsEnabled = false; audition.StopPlayback(); }

    private async Task Run(Func<Task> operation)
    {
        if (busy) return;
        // The cancellation source is created before the operation starts, so the work!.Token reads
        // inside tasks always find a source.
        busy = true; target.IsEnabled = reference.IsEnabled = request.IsEnabled = cleanupControls.IsEnabled = false; work = new();
        foreach (Button button in actions) button.IsEnabled = false;
        apply.IsEnabled = false;
        // A cancellation shows its own message; any other exception, including a parse failure in
        // the profile boxes, is shown as the status, and the session is left untouched.
        try { await operation(); }
        catch (OperationCanceledException) { status.Text = "Cancelled. Your session is unchanged."; }
        catch (Exception error) { status.Text = error.Message; }
        finally
        {
            busy = false; work?.Dispose(); work = null;
            // After the window closes the controls stay disabled; Keep is enabled again only when
            // a preview exists.
            if (!closed) { target.IsEnabled = reference.IsEnabled = request.IsEnabled = cleanupControls.IsEnabled = true; foreach (Button button in actions) button.IsEnabled = true; apply.IsEnabled = preview != null; }
        }
    }

    private async Task Analyze()
    {
        audition.StopPlayback();
        preview = null; analyses.Clear(); reports.Items.Clear();
        // Only non-MIDI tracks are assessed; MIDI tracks never receive a report.
        AudioTrack[] clips = original.Tracks.Where(t => t.Midi == null).ToArray();
        // The one-hour limit is checked on the combined duration before any assessment starts; for
        // example, 40 minutes plus 25 minutes of clips (3900 seconds) is refused.
        if (clips.Sum(t => t.Duration) > 3600) throw new InvalidOperationException("Analyze up to one hour of combined audio per session review.");
        foreach (AudioTrack track in clips)
        {
            status.Text = "Analyzing " + track.Name + "…";
            // Each clip is assessed on the thread pool with the shared token; a cancellation stops
            // the loop and leaves analyses partial, so Ensure will analyze again.
            TakeAssessment report = await System.Threading.Tasks.Task.Run(() => SessionProducer.Assess(track, original, work!.Token));
            if (closed) return;
            analyses.Add(report);
            reports.Items.Add($"{report.Score:0}/100 · {report.Name} · peak {report.PeakDb:0.0} dBFS · clipping {report.ClippedPercent:0.00}% · silence {report.SilencePercent:0}% · pitch error {report.MeanPitchErrorCents:0} cents");
        }
        field.Scores(analyses);
        status.Text = "Session review ready. Lower technical scores flag clipping, excessive silence/noise or pitch distance from the selected key; listen before choosing.";
    }
    /// <summary>
    /// Analysis runs until every audio clip has a report, so the tasks that need scores analyze on
    /// first use, again after a cancelled or failed analysis, and reuse complete results afterwards.
    /// </summary>
    private async Task Ensure() { if (analyses.Count < original.Tracks.Count(t => t.Midi == null)) await Analyze(); }
    /// <summary>
    /// Run recomputes Keep from preview when it finishes, so enabling it here matters only while
    /// the task is still running.
    /// </summary>
    private void Ready(Session result, string message)
    { preview = result; status.Text = "PREVIEW READY · " + message + " Audition Before / Preview, then apply. Undo restores the previous session."; apply.IsEnabled = true; }
    private async Task Strongest()
    { await Ensure(); Ready(SessionProducer.Strongest(original, Selected, analyses), "The highest technical-score take is active; alternate files remain retained."); }
    private async Task Comp()
    { await Ensure(); Ready(SessionProducer.SuggestComp(original, Selected, analyses), "A new comp uses suggested one-second regions with edge fades. Original takes remain retained."); }
    private async Task Phrases()
    {
        // The target must be an analyzed audio clip; a MIDI track has no report and fails here.
        await Ensure(); TakeAssessment report = analyses.FirstOrDefault(r => r.Id == Selected) ?? throw new InvalidOperationException("Choose an analyzed audio clip.");
        Ready(SessionProducer.OrganizePhrases(original, Selected, report), "Detected phrases are separate editable clips; removed gaps remain in the original source.");
    }
    private async Task Clean()
    {
        // Parsed with the invariant culture, so the decimal separator is always a dot; text such
        // as "abc" throws FormatException before any work begins.
        readProfile();
        Session result = ProjectStore.Clone(original);
        // The clip is looked up in the clone, so the rendered file is attached to the preview and
        // not to the original.
        AudioTrack clip = result.Tracks.Single(t => t.Id == Selected);
        // Copies the cleanup settings so that the background work reads a fixed set of values.
        RestorationOptions options = new()
        { NoiseReduction = cleanup.NoiseReduction, BreathReduction = cleanup.BreathReduction, RemoveClicks = cleanup.RemoveClicks, ProfileStart = cleanup.ProfileStart, ProfileEnd = cleanup.ProfileEnd };
        status.Text = "Preparing source-preserving vocal cleanup…";
        (RestorationResult rendered, float[] before) = await System.Threading.Tasks.Task.Run(() =>
        {
            ClipAudio input = ClipAudio.Load(clip, 600);
            // Peaks of the unprocessed input are computed in the same background pass, so the
            // waveform can compare before and after.
            return (VocalRestoration.Process(input, options, work!.Token), ProductionVisual.Peaks(input));
        });
        if (closed) return;
        field.Waveform(before, ProductionVisual.Peaks(rendered.Audio));
        // A new GUID in each file name means repeated previews write separate files in the project
        // folder instead of overwriting each other.
        string rendered_file = System.IO.Path.Combine(folder, "Vocal-cleanup-" + Guid.NewGuid().ToString("N") + ".wav");
        SessionProducer.Rendered(clip, rendered_file, rendered.Audio);
        Ready(result, $"Repaired {rendered.ClicksRepaired} spike samples; {rendered.BreathCandidates} breath-like windows. {rendered.ProfileDescription}.");
    }
    private async Task Align()
    {
        // The reference must exist and must differ from the target.
        if (reference.SelectedItem is not Choice guide || guide.Id == Selected) throw new InvalidOperationException("Choose a different reference clip.");
        Session result = ProjectStore.Clone(original); AudioTrack clip = result.Tracks.Single(t => t.Id == Selected), guideTrack = result.Tracks.Single(t => t.Id == guide.Id);
        status.Text = "Comparing phrase envelopes…";
        (ClipAudio aligned, double shift, double score) = await System.Threading.Tasks.Task.Run(() =>
            VocalRestoration.Align(ClipAudio.Load(clip, 600), ClipAudio.Load(guideTrack, 600), 1));
        if (closed) return;
        string file = System.IO.Path.Combine(folder, "Aligned-double-" + Guid.NewGuid().ToString("N") + ".wav");
        // After rendering, the clip is moved to the reference's start position; the measured shift
        // appears only in the message.
        SessionProducer.Rendered(clip, file, aligned); clip.Position = guideTrack.Position;
        // The shift is in seconds; for example, 0.0425 becomes "43 ms", and a score of 0.87 is
        // shown as 87 percent.
        Ready(result, $"Aligned the selected clip to its reference start with {shift * 1000:0} ms envelope shift ({score:P0} correlation). This is a global alignment; manual phrase timing remains available.");
    }
    private async Task RunRequest()
    {
        // Keywords are matched in order on lower-cased text, so the first branch wins: "clean the
        // comp" runs Comp, and "analyze breath noise" runs Clean before the analyze branch is
        // reached.
        string text = request.Text.ToLowerInvariant();
        if (text.Contains("comp")) await Comp();
        else if (text.Contains("strong") || text.Contains("best take")) await Strongest();
        else if (text.Contains("align")) await Align();
        else if (text.Contains("clean") || text.Contains("noise") || text.Contains("breath") || text.Contains("click")) await Clean();
        else if (text.Contains("phrase") || text.Contains("silence")) await Phrases();
        else if (text.Contains("analy") || text.Contains("review")) await Analyze();
        else throw new InvalidOperationException("Supported requests: analyze session, strongest take, suggested comp, separate phrases, clean vocal, align double.");
    }
    private async Task Markers()
    {
        // Markers need every audio clip analyzed; each cue is placed on the session timeline by
        // adding the track's position.
        await Ensure();
        Session result = ProjectStore.Clone(original);
        foreach (TakeAssessment report in analyses)
        {
            AudioTrack track = result.Tracks.Single(t => t.Id == report.Id);
            foreach (ProducerCue cue in report.Cues ?? new List<ProducerCue>())
            {
                // The limit counts markers already in the session, so one with 1990 existing
                // markers accepts ten cues and fails on the eleventh.
                if (result.Markers.Count >= 2000) throw new InvalidOperationException("Review suggestions exceed the project marker limit.");
                // For example, a track at 12.5 s with a cue at 3.2 s gets a marker at 15.7 s,
                // named after the cue message and the track.
                result.Markers.Add(new SessionMarker { Seconds = track.Position + cue.Seconds, Name = cue.Message + " / " + track.Name });
            }
        }
        Ready(result, "Technical review points were added as timeline markers; they are suggestions, not judgments of intent.");
    }
    /// <summary>
    /// ToString returns the track name, which is what the combo boxes display, while Id identifies
    /// the track.
    /// </summary>
    private sealed record Choice(string Id, string Name) { public override string ToString() => Name; }
}
