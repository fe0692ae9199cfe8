/*
 * Runs one studio session: a Session shown by the TimelineView, an AudioEngine for playback and
 * recording, project files, preferences and undo. Every session change goes through Edit or
 * Replace. Remember pushes a serialized snapshot, the change runs, and Changed gives new clips
 * lanes and marks the work unsaved. Undo parses a snapshot back through Load, which also restores
 * waveform peaks. Menu items, keys and timeline events run through Tool, which turns exceptions
 * into status text. A 50 ms timer moves the clock, spectrum and backdrop and ends playback or
 * recording when the engine reports it finished. Closing is rerouted through SafeCloseAsync.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;

namespace Valvalin;

/// <summary>
/// The studio: one session on a timeline, its transport and recording, project files, undo, and
/// the tool windows (MainWindow.Tools.cs). Building it starts nothing: no audio, timer or update
/// check runs until the window is shown.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Load swaps the whole object, and it also points the timeline at the new one.
    /// </summary>
    Session session = new();
    /// <summary>
    /// An empty projectPath means the session has never been saved. An empty mediaFolder means no
    /// folder exists yet; SessionMediaFolder creates one on first use.
    /// </summary>
    string projectPath = "", mediaFolder = "";
    /// <summary>
    /// closeConfirmed and previewClosing let the Closing handler pass. closing stops a second
    /// SafeCloseAsync from starting while one is still running.
    /// </summary>
    bool dirty, closeConfirmed, previewClosing, closing;
    /// <summary>
    /// Each entry is a full serialized session, with the newest on top.
    /// </summary>
    readonly Stack<string> undo = new();
    readonly StudioPreferences preferences = StudioPreferences.Read();
    readonly AudioEngine engine = new();
    readonly TimelineView timeline = new();
    readonly SpectrumView spectrum = new() { Height = 46 };
    readonly CinematicBackdrop backdrop = new();
    readonly OpeningScene opening = new() { Visibility = Visibility.Collapsed };
    readonly Grid stage = new();
    readonly DockPanel studio = new();
    readonly StackPanel focusPanel = new() { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock status = SoundDesignControls.Label("Ready. Import audio, record, or create a starting song.", 12);
    readonly TextBlock clock = SoundDesignControls.Label("0:00.0", 22), focusClock = SoundDesignControls.Label("0:00.0", 64), focusHealth = SoundDesignControls.Label("", 16);
    readonly ComboBox inputs = new() { MinWidth = 220 };
    readonly ToggleButton loop = new() { Content = "⟳ Loop" };
    readonly Button record = new() { Content = "● Record" }, play = new() { Content = "▶ Play" };
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// TimelineEdits.Apply receives this by ref, so copy and cut can set it and paste can read it.
    /// </summary>
    AudioTrack? clipboard;
    SoftwareUpdates? updates;
    Session? productionVisual;
    /// <summary>
    /// Positions are computed as playStart plus the engine's elapsed playback seconds, and
    /// recordStart plus captured seconds.
    /// </summary>
    double playStart, recordStart;
    string recordingFile = "";
    /// <summary>
    /// stopping blocks a second FinishRecording while one is running, because the timer and the
    /// button can both start one.
    /// </summary>
    bool recording, stopping;

    public MainWindow()
    {
        Title = "VALVALIN"; Width = 1280; Height = 800; MinWidth = 960; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Styles keyed by type are implicit, so every Button, toggle, text box, combo box and
        // check box in the window picks them up.
        Resources.Add(typeof(Button), Styled(typeof(Button), (Control.PaddingProperty, new Thickness(12, 6, 12, 6)), (FrameworkElement.MarginProperty, new Thickness(0, 4, 8, 4))));
        Resources.Add(typeof(ToggleButton), Styled(typeof(ToggleButton), (Control.PaddingProperty, new Thickness(12, 6, 12, 6)), (FrameworkElement.MarginProperty, new Thickness(0, 4, 8, 4))));
        Resources.Add(typeof(TextBox), Styled(typeof(TextBox), (Control.PaddingProperty, new Thickness(6, 4, 6, 4)), (FrameworkElement.MarginProperty, new Thickness(0, 2, 8, 6))));
        Resources.Add(typeof(ComboBox), Styled(typeof(ComboBox), (FrameworkElement.MarginProperty, new Thickness(0, 2, 8, 6))));
        Resources.Add(typeof(CheckBox), Styled(typeof(CheckBox), (Control.ForegroundProperty, Brushes.LightCyan)));
        timeline.Session = session; timeline.SnapEnabled = true; timeline.MinHeight = 420;
        // These callbacks are checked when needed, so the timeline offers editing only while
        // nothing records and offers paste only after a copy or cut.
        timeline.EditingAvailable = () => !recording; timeline.ClipboardAvailable = () => clipboard != null;
        // A seek during playback restarts the stream at the new playhead, since the engine keeps
        // the stream it started with.
        timeline.Seek += seconds => { Move(seconds); if (engine.Playing) _ = Play(); };
        timeline.Select += clip => { timeline.SelectedId = clip.Id; timeline.InvalidateVisual(); };
        timeline.OpenTools += () => Tool(ShapeVoice);
        // One drag becomes one undo step and sets position, trim and lane together.
        timeline.ClipDragged += (clip, position, sourceIn, sourceOut, lane) => Edit(() => { clip.Position = position; clip.SourceIn = sourceIn; clip.SourceOut = sourceOut; clip.LaneId = lane; });
        timeline.ClipCommand += (command, clip, time) => Tool(() => ClipCommand(command, clip, time));
        // The list index is the WaveIn device number, which StartRecording passes straight to the
        // engine.
        for (int device = 0; device < WaveInEvent.DeviceCount; device++) inputs.Items.Add(WaveInEvent.GetCapabilities(device).ProductName);
        if (inputs.Items.Count > 0) inputs.SelectedIndex = 0;
        BuildStudio();
        // Grid children added later draw on top, so the opening covers the focus panel, which
        // covers the studio, which covers the backdrop.
        stage.Children.Add(backdrop); stage.Children.Add(studio); stage.Children.Add(focusPanel); stage.Children.Add(opening);
        backdrop.SetScene(Title); backdrop.SetMotionMode(CinematicMotionMode); backdrop.SetTempo(session.Bpm, preferences.BeatSync);
        timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => Started();
        // Unless a close is confirmed or is a preview close, it is cancelled and SafeCloseAsync
        // runs instead. That method closes again with closeConfirmed set.
        Closing += (_, e) => { if (closeConfirmed || previewClosing) return; e.Cancel = true; if (!closing) Dispatcher.InvokeAsync(SafeCloseAsync); };
        Closed += (_, _) => { timer.Stop(); updates?.Dispose(); engine.Dispose(); };
        StudioChrome.Apply(this, stage, CinematicMotionMode);
    }

    static Style Styled(Type type, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(type);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>0 animates, 1 holds still, 2 turns motion off; the studio's preference.</summary>
    public int CinematicMotionMode => preferences.MotionMode ?? 0;

    /// <summary>New media for this session (takes, renders, imports) is written here.</summary>
    public string SessionMediaFolder
    {
        get
        {
            // Created lazily, the folder gets a timestamp and eight GUID characters so sessions
            // never share one. CreateDirectory runs on every get, which recreates a deleted
            // folder.
            if (mediaFolder == "") mediaFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Sessions", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(mediaFolder); return mediaFolder;
        }
    }

    /// <summary>
    /// ASIO channels are shown counted from one; stored channel 0 reads as "input 1".
    /// </summary>
    public string SelectedInputName => preferences.UseAsio ? $"ASIO · {preferences.AsioDriver} · input {preferences.AsioInputChannel + 1}" : inputs.SelectedItem?.ToString() ?? "No input device";

    void BuildStudio()
    {
        var menu = new Menu { Background = Brushes.Transparent, Foreground = Brushes.LightCyan };
        // Group builds a top-level menu. A "-" label becomes a separator, and its null action is
        // never called.
        MenuItem Group(string name, params (string Label, Func<Task> Run)[] items)
        {
            var group = new MenuItem { Header = name, Foreground = Brushes.LightCyan };
            foreach (var (label, run) in items)
            {
                if (label == "-") { group.Items.Add(new Separator()); continue; }
                var item = new MenuItem { Header = label, Foreground = Brushes.Black }; item.Click += (_, _) => Tool(run); group.Items.Add(item);
            }
            menu.Items.Add(group); return group;
        }
        Group("Session", ("New", NewSession), ("Open…", OpenProject), ("Save", () => Save(false)), ("Save as…", () => Save(true)), ("-", null!), ("Import audio…", ImportAudio), ("Recovery · unfinished takes…", RecoverTakes), ("Recovery · kept sessions…", KeptSessions), ("-", null!), ("Setup…", Settings), ("Update & restart", UpdateAndRestart));
        Group("Create", ("Start a song…", SongStarterTool), ("Beat Director…", () => BeatTool(null)), ("Record MIDI keys…", MidiCaptureTool), ("Piano roll…", () => MidiTool(null)), ("Prism synth…", () => SoundTool("VALVALIN Synth")), ("Sample atelier…", () => SoundTool("VALVALIN Sampler")), ("Sound library…", LibraryTool), ("Beat portal…", PortalTool));
        Group("Edit", ("Undo", Undo), ("Markers…", MarkersTool), ("Tempo map…", TempoTool), ("Comp takes…", CompTool), ("Fit to the beat…", BeatFitTool), ("Gain / pan automation…", () => AutomationTool(Selected())));
        Group("Sound", ("Shape your voice…", ShapeVoice), ("Producer…", ProducerTool), ("Separate stems…", StemTool), ("Clip rack…", RackTool), ("VST3 plugin on clip…", PluginTool), ("Mix desk…", MixTool));
        Group("Finish", ("Master & export…", MasterTool), ("Song coach…", CoachTool));
        DockPanel.SetDock(menu, Dock.Top); studio.Children.Add(menu);
        var transport = new WrapPanel { Margin = new Thickness(12, 6, 12, 6) };
        play.Click += (_, _) => Tool(() => engine.Playing ? Stop() : Play());
        record.Click += (_, _) => Tool(() => recording ? FinishRecording() : StartRecording());
        // The engine keeps the stream it started with, so playback restarts at the playhead in the new mode.
        loop.Click += (_, _) => { timeline.ShowLoop = loop.IsChecked == true; timeline.InvalidateVisual(); if (engine.Playing) Tool(Play); };
        var marker = new Button { Content = "◆ Marker (M)" }; marker.Click += (_, _) => Tool(AddMarker);
        transport.Children.Add(play); transport.Children.Add(record); transport.Children.Add(loop); transport.Children.Add(marker);
        transport.Children.Add(clock); transport.Children.Add(SoundDesignControls.Label("  INPUT", 11)); transport.Children.Add(inputs);
        DockPanel.SetDock(transport, Dock.Top); studio.Children.Add(transport);
        var bottom = new StackPanel { Margin = new Thickness(12, 4, 12, 8) }; bottom.Children.Add(spectrum); bottom.Children.Add(status);
        DockPanel.SetDock(bottom, Dock.Bottom); studio.Children.Add(bottom);
        studio.Children.Add(new ScrollViewer { Content = timeline, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(12, 0, 12, 0) });
        focusPanel.Children.Add(SoundDesignControls.Label("● RECORDING · FOCUS", 20)); focusPanel.Children.Add(focusClock); focusPanel.Children.Add(focusHealth);
        // When no recording is running, the button only leaves the focus view, as it does after
        // PrepareFocusPreview.
        var leave = new Button { Content = "■ Stop recording" }; leave.Click += (_, _) => { if (recording) Tool(FinishRecording); else SetFocus(false); };
        focusPanel.Children.Add(leave);
    }

    /// <summary>Runs a studio action; its failure becomes the status line, never a crash.</summary>
    async void Tool(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { status.Text = "Cancelled. The session is unchanged."; }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    /// <summary>
    /// The message becomes the status line through Tool.
    /// </summary>
    AudioTrack Selected() => session.Tracks.FirstOrDefault(t => t.Id == timeline.SelectedId) ?? throw new InvalidOperationException("Select a clip on the timeline first.");

    /// <summary>Each change to the session is one undo step.</summary>
    void Remember() { undo.Push(ProjectStore.Serialize(session)); if (undo.Count > 200) { var keep = undo.Take(100).Reverse().ToList(); undo.Clear(); foreach (var s in keep) undo.Push(s); } }

    void Edit(Action change) { Remember(); change(); Changed(); }

    /// <summary>A session handed back by a tool replaces the current one as one undo step.</summary>
    Task Replace(Session result) { Remember(); Load(result); Changed(); return Task.CompletedTask; }

    void Load(Session value)
    {
        // Playback stops because the engine is playing the outgoing session.
        engine.StopPlayback();
        // Waveform peaks are not saved; a file already drawn keeps its peaks, others are read once.
        var drawn = session.Tracks.Where(t => t.Peaks.Length > 0).GroupBy(t => t.File).ToDictionary(g => g.Key, g => g.First());
        session = value; timeline.Session = session;
        // The selection survives if its clip is still there; otherwise it moves to the first clip,
        // or to "" for an empty session.
        if (!session.Tracks.Any(t => t.Id == timeline.SelectedId)) timeline.SelectedId = session.Tracks.FirstOrDefault()?.Id ?? "";
        foreach (var track in session.Tracks.Where(t => t.Peaks.Length == 0))
            if (drawn.TryGetValue(track.File, out var known)) { track.Peaks = known.Peaks; track.FileDuration = known.FileDuration; }
            else if (File.Exists(track.File)) try { AudioFiles.Inspect(track); } catch (InvalidDataException exception) { status.Text = track.Name + ": " + exception.Message; }
        backdrop.SetTempo(session.Bpm, preferences.BeatSync); timeline.InvalidateVisual();
    }

    void Changed()
    {
        // A clip keeps the lane it was given, so a split or duplicate stays beside it.
        foreach (var track in session.Tracks.Where(t => t.LaneId == "")) track.LaneId = track.Id;
        dirty = true; timeline.InvalidateVisual();
        // The trailing bullet marks unsaved work; Save and Open set the title without it.
        Title = "VALVALIN · " + session.Name + " •";
    }

    Task Undo()
    {
        if (recording) throw new InvalidOperationException("Stop recording before undoing.");
        if (undo.Count == 0) { status.Text = "Nothing to undo."; return Task.CompletedTask; }
        // The restored state is marked unsaved even if it matches the saved file.
        Load(ProjectStore.Parse(undo.Pop())); Changed(); status.Text = "Undone."; return Task.CompletedTask;
    }

    /// <summary>
    /// Negative seek targets clamp to zero.
    /// </summary>
    void Move(double seconds) { timeline.Playhead = Math.Max(0, seconds); timeline.InvalidateVisual(); clock.Text = Time(timeline.Playhead); }

    /// <summary>
    /// Example: 62.5 seconds shows as "1:02.5".
    /// </summary>
    static string Time(double seconds) => $"{(int)(seconds / 60)}:{seconds % 60:00.0}";

    async Task Play()
    {
        if (recording) return;
        bool looping = loop.IsChecked == true;
        // Without a loop, pressing play at or past the end starts again from zero.
        if (!looping && timeline.Playhead >= session.Duration) Move(0);
        // A looped play from outside [LoopStart, LoopEnd) begins at LoopStart. Example: loop 8–16
        // with the playhead at 20 starts at 8.
        playStart = looping && (timeline.Playhead < session.LoopStart || timeline.Playhead >= session.LoopEnd) ? session.LoopStart : timeline.Playhead;
        await engine.PlayAsync(session, playStart, -1, looping);
        play.Content = "■ Stop"; timer.Start();
    }

    /// <summary>
    /// The timer keeps running after a stop, because Tick also draws the idle state and the
    /// backdrop.
    /// </summary>
    Task Stop() { engine.StopPlayback(); play.Content = "▶ Play"; return Task.CompletedTask; }

    void Tick()
    {
        // During a take the playhead follows the captured length. When the engine reports the
        // recording ended on its own, the take is finished once, guarded by stopping.
        if (recording) { Move(recordStart + engine.CapturedSeconds); focusClock.Text = clock.Text; focusHealth.Text = engine.Health.Describe() + (engine.MonitorStatus is { } monitor ? "\n" + monitor : ""); spectrum.Levels = engine.Health.Spectrum; if (engine.RecordingEnded && !stopping) Tool(FinishRecording); }
        else if (engine.Playing)
        {
            double position = playStart + engine.PlaybackSeconds;
            // A looped stream wraps inside the loop range, so the playhead does too.
            if (loop.IsChecked == true && session.LoopEnd > session.LoopStart && position >= session.LoopEnd) position = session.LoopStart + (position - session.LoopStart) % (session.LoopEnd - session.LoopStart);
            Move(position); spectrum.Levels = Enumerable.Repeat(engine.Peak, 16).ToArray();
            // Playback that ends with an engine error shows the error; a normal end just resets
            // the button.
            if (engine.PlaybackEnded) { _ = Stop(); if (engine.LastError is { } error) status.Text = "Playback stopped: " + error; }
        }
        else { spectrum.Levels = new float[16]; play.Content = "▶ Play"; }
        spectrum.InvalidateVisual();
        // The input peak in dB becomes a linear level; for example, −6 dB gives about 0.50.
        backdrop.Advance(timer.Interval.TotalSeconds, engine.Playing || recording, recording, recording ? Math.Pow(10, engine.Health.PeakDb / 20) : engine.Peak, 0, spectrum.Levels);
    }

    async Task StartRecording()
    {
        if (recording) return;
        // Playback always stops first, so a take never starts on top of a running stream.
        await Stop();
        recordingFile = Path.Combine(SessionMediaFolder, "Take-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".wav");
        // The preferences name what the engine calls MonitorEnabled, MonitorPitch and MonitorEffects.
        engine.MonitorEnabled = preferences.Monitor; engine.MonitorPitch = preferences.TuneMonitor ? preferences.LivePitch : null;
        engine.MonitorEffects = preferences.MonitorRack ? preferences.LiveRack : null; engine.MonitorPlugins = preferences.MonitorPlugins;
        engine.UseAsio = preferences.UseAsio; engine.AsioDriver = preferences.AsioDriver; engine.AsioInputChannel = preferences.AsioInputChannel;
        recordStart = timeline.Playhead;
        // The ASIO path gets the session and start time itself; the WaveIn path starts playback
        // and capture separately below.
        if (preferences.UseAsio) await engine.StartAsioRecordingAsync(session, recordStart, recordingFile);
        else
        {
            if (inputs.SelectedIndex < 0) throw new InvalidOperationException("Connect a microphone or audio interface, then choose it as the input.");
            // The backing track plays only when there are clips and the take starts before their
            // end.
            if (session.Tracks.Count > 0 && recordStart < session.Duration) await engine.PlayAsync(session, recordStart, -1);
            // If capture fails to start, the backing playback stops and the error rises. recording
            // stays false because it is set only after this succeeds.
            try { engine.StartRecording(recordingFile, inputs.SelectedIndex, 48000); }
            catch { engine.StopPlayback(); throw; }
        }
        recording = true; timeline.Recording = true; record.Content = "■ Stop recording"; timer.Start();
        if (preferences.RecordingFocus) SetFocus(true);
        status.Text = "Recording from " + SelectedInputName + ". The take is saved as it records.";
    }

    async Task FinishRecording()
    {
        if (!recording || stopping) return;
        stopping = true;
        try
        {
            Exception? failure = null;
            // A stop failure is held back. If audio reached the disk, the take is still added and
            // the failure is shown on the status line.
            try { await engine.StopRecordingAsync(); } catch (Exception exception) { failure = exception; }
            engine.StopPlayback();
            recording = false; timeline.Recording = false; record.Content = "● Record"; SetFocus(false);
            // No file means nothing to add, so the held failure, if any, becomes the error.
            if (!File.Exists(recordingFile)) throw failure ?? new IOException("No audio was recorded.");
            var take = new AudioTrack { File = recordingFile, Name = "Take " + (session.Tracks.Count + 1), Color = "#F497C8" };
            AudioFiles.Inspect(take);
            if (take.SourceOut <= take.SourceIn) throw failure ?? new IOException("The take is empty.");
            // The recording offset moves the take earlier by the measured round-trip latency.
            double offset = session.RecordingOffsetMs / 1000, start = recordStart - offset;
            // A start before zero trims the head instead. With recordStart 0.05 and a 120 ms
            // offset, the start is −0.07, so SourceIn becomes 0.07 and the take sits at 0.
            // Math.Min keeps at least 10 ms of audio.
            if (start < 0) { take.SourceIn = Math.Min(take.SourceOut - .01, -start); start = 0; }
            take.Position = start;
            Edit(() =>
            {
                var selected = session.Tracks.FirstOrDefault(t => t.Id == timeline.SelectedId);
                // Without take mode or a selected clip, the take keeps an empty LaneId, and
                // Changed gives it a lane of its own.
                if (preferences.RecordAsTake && selected != null)
                {
                    // A new take joins the selected lane and plays instead of the takes it overlaps.
                    if (selected.TakeGroup == "") selected.TakeGroup = "Takes " + DateTime.Now.ToString("HHmmss");
                    take.LaneId = selected.LaneKey; take.TakeGroup = selected.TakeGroup;
                    // These are clips on that lane that overlap the take in time. The take itself
                    // is not in Tracks yet, so it stays active.
                    foreach (var other in session.Tracks.Where(t => t.LaneKey == take.LaneKey && t.Position < take.Position + take.Duration && take.Position < t.Position + t.Duration)) other.TakeActive = false;
                }
                session.Tracks.Add(take); timeline.SelectedId = take.Id;
            });
            status.Text = failure != null ? "Recording ended early: " + failure.Message + " The audio that reached the disk is kept." : $"Take added · {take.Duration:0.0} s.";
        }
        finally { stopping = false; }
    }

    void SetFocus(bool on)
    {
        studio.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        focusPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Switches to the focus view that recording shows, for the preview image.</summary>
    public void PrepareFocusPreview() { SetFocus(true); focusHealth.Text = InputHealth.Empty.Describe(); }

    Task AddMarker()
    {
        // Names count from the current number of markers; Markers… can rename them.
        Edit(() => session.Markers.Add(new SessionMarker { Name = "Marker " + (session.Markers.Count + 1), Seconds = timeline.Playhead }));
        status.Text = $"Marker added at {Time(timeline.Playhead)}. Edit → Markers names it."; return Task.CompletedTask;
    }

    Task ClipCommand(string command, AudioTrack? clip, double time, string? lane = null)
    {
        // These four commands only open tool windows, each of which makes its own undo step.
        switch (command)
        {
            case "undo": return Undo();
            case "automation": return AutomationTool(clip ?? Selected());
            case "midi": return MidiTool(clip ?? Selected());
            case "beat": return BeatTool(clip ?? Selected());
        }
        // The snapshot comes before Apply. If Apply throws or reports no change, it is popped, so
        // the stack gains no empty step.
        Remember();
        bool changed;
        try { changed = TimelineEdits.Apply(session, command, clip, time, lane ?? timeline.ContextLane, ref clipboard); } catch { undo.Pop(); throw; }
        // A copy reports no change, so its only visible effect is this status text.
        if (!changed) { undo.Pop(); status.Text = command == "copy" ? "Clip copied." : status.Text; return Task.CompletedTask; }
        // A cut or deleted clip that was selected clears the selection.
        if (command is "cut" or "delete" && clip?.Id == timeline.SelectedId) timeline.SelectedId = "";
        Changed(); return Task.CompletedTask;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Keys typed into a text box, or pressed while the window is inactive, are left alone.
        if (Keyboard.FocusedElement is TextBox || !IsActive) return;
        // Only Control by itself counts, so Ctrl+Shift combinations match no shortcut.
        bool control = Keyboard.Modifiers == ModifierKeys.Control;
        AudioTrack? clip = session.Tracks.FirstOrDefault(t => t.Id == timeline.SelectedId);
        Action? action = (e.Key, control) switch
        {
            (Key.Space, false) => () => Tool(() => engine.Playing ? Stop() : Play()),
            (Key.R, false) => () => Tool(() => recording ? FinishRecording() : StartRecording()),
            (Key.M, false) => () => Tool(AddMarker),
            (Key.Z, true) => () => Tool(Undo),
            (Key.S, true) => () => Tool(() => Save(false)),
            (Key.O, true) => () => Tool(OpenProject),
            (Key.N, true) => () => Tool(NewSession),
            (Key.C, true) when clip != null => () => Tool(() => ClipCommand("copy", clip, timeline.Playhead)),
            (Key.X, true) when clip != null => () => Tool(() => ClipCommand("cut", clip, timeline.Playhead)),
            (Key.D, true) when clip != null => () => Tool(() => ClipCommand("duplicate", clip, timeline.Playhead)),
            (Key.V, true) => () => Tool(() => ClipCommand("paste", null, timeline.Playhead, "")),
            (Key.Delete, false) when clip != null => () => Tool(() => ClipCommand("delete", clip, timeline.Playhead)),
            _ => null
        };
        // While recording, only R acts, so that it can stop the take.
        if (action == null || recording && e.Key != Key.R) return;
        action(); e.Handled = true;
    }

    bool Discard() => !dirty || StudioDialog.Confirm(this, "Your session has unsaved changes. Continue without saving them?");

    Task NewSession()
    {
        if (recording || !Discard()) return Task.CompletedTask;
        // Clearing mediaFolder makes the next media write create a fresh folder.
        undo.Clear(); projectPath = ""; mediaFolder = ""; Load(new Session()); dirty = false; Title = "VALVALIN"; status.Text = "New session."; return Task.CompletedTask;
    }

    Task OpenProject()
    {
        if (recording || !Discard()) return Task.CompletedTask;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "VALVALIN project|*.valvalin" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        Open(dialog.FileName); return Task.CompletedTask;
    }

    void Open(string path)
    {
        // The file loads before any state changes, so a failed open leaves the current session and
        // its undo history intact.
        var loaded = ProjectStore.Load(path);
        undo.Clear(); projectPath = path; mediaFolder = ""; Load(loaded); dirty = false; Title = "VALVALIN · " + session.Name;
        status.Text = "Opened " + Path.GetFileName(path) + ".";
    }

    /// <summary>Copies the session's media beside the project file, then writes the project.</summary>
    async Task Save(bool choose)
    {
        // A first save, or Save as, asks for the path, and the session takes the file's name.
        if (choose || projectPath == "")
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "VALVALIN project|*.valvalin", FileName = session.Name + ".valvalin" };
            if (dialog.ShowDialog(this) != true) return;
            projectPath = dialog.FileName; session.Name = Path.GetFileNameWithoutExtension(projectPath);
        }
        status.Text = "Saving…";
        // Media is copied into "<name> media" beside the project; for example, Song.valvalin gets
        // "Song media".
        var collected = await ProjectMedia.CollectAsync(session, Path.Combine(Path.GetDirectoryName(projectPath)!, Path.GetFileNameWithoutExtension(projectPath) + " media"));
        ProjectStore.Save(collected, projectPath);
        // Loading the collected session points the clips at the copied files.
        Load(collected); dirty = false; Title = "VALVALIN · " + session.Name; status.Text = "Saved " + Path.GetFileName(projectPath) + ".";
    }

    /// <summary>
    /// Adds an audio file as a clip on a new lane at the playhead. A beat analysed as the session's
    /// first clip also sets the session's tempo and key, in the same undo step.
    /// </summary>
    async Task Import(string file, string name, bool analyse = false)
    {
        var clip = new AudioTrack { File = Path.GetFullPath(file), Name = name, Position = timeline.Playhead };
        AudioFiles.Inspect(clip);
        // Inspect leaves an empty trim range for a file with no audio.
        if (clip.SourceOut <= clip.SourceIn) throw new InvalidDataException("This file holds no audio.");
        // The analysis loads the clip whole, which ClipAudio allows up to ten minutes.
        var report = analyse && session.Tracks.Count == 0 && clip.Duration <= 600 ? await Task.Run(() => MusicAnalysis.Analyze(ClipAudio.Load(clip))) : null;
        Edit(() =>
        {
            session.Tracks.Add(clip); timeline.SelectedId = clip.Id;
            // As in the voice assistant, a tempo the analysis could not find changes neither value.
            if (report?.Bpm > 0) { session.Bpm = report.Bpm; session.Key = report.Key; }
        });
        // Edit does not update the backdrop, so a new tempo is passed to it here.
        if (report?.Bpm > 0) { backdrop.SetTempo(session.Bpm, preferences.BeatSync); status.Text = $"Added {name} · estimated {session.Bpm:0.0} BPM, {session.Key}."; }
        else status.Text = "Added " + name + ".";
    }

    async Task ImportAudio()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Audio|*.wav;*.mp3;*.flac;*.aif;*.aiff;*.m4a", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // Files import one by one, each as its own undo step. A failure stops the rest, and
        // earlier imports stay.
        foreach (string file in dialog.FileNames) await Import(file, Path.GetFileNameWithoutExtension(file));
    }

    async Task RecoverTakes()
    {
        if (recording) throw new InvalidOperationException("Stop recording first.");
        var vault = new RecordingRecoveryWindow(this, RecordingJournal.Pending());
        if (vault.ShowDialog() != true) return;
        // A take is forgotten only after its import succeeds, so a failed import leaves it
        // pending.
        foreach (var (take, file) in vault.Recovered) { await Import(file, "Recovered · " + Path.GetFileNameWithoutExtension(file)); RecordingJournal.Forget(take); }
    }

    static string ResumeFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Updates", "Resume");

    Task KeptSessions()
    {
        if (recording || !Discard()) return Task.CompletedTask;
        Directory.CreateDirectory(ResumeFolder);
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "VALVALIN project|*.valvalin", InitialDirectory = ResumeFolder };
        // Clearing projectPath makes the next save ask where to write, and Changed marks the
        // opened copy unsaved.
        if (dialog.ShowDialog(this) == true) { Open(dialog.FileName); projectPath = ""; Changed(); }
        return Task.CompletedTask;
    }

    /// <summary>Shown for the first time: the opening, the timer and the update checks start here.</summary>
    void Started()
    {
        timer.Start();
        // The opening is skipped for a preview close, and when ShowOpening has already made it
        // visible.
        if (preferences.PlayOpening && !previewClosing && opening.Visibility != Visibility.Visible)
        {
            double seconds = 0; opening.Visibility = Visibility.Visible;
            var scene = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            // The scene advances 0.04 s per 40 ms tick until 4.2 s. With motion mode 2 it stops
            // after the first tick.
            scene.Tick += (_, _) => { seconds += .04; opening.Seconds = seconds; opening.InvalidateVisual(); if (seconds >= 4.2 || CinematicMotionMode == 2) { scene.Stop(); opening.Visibility = Visibility.Collapsed; } };
            scene.Start();
        }
        // Setting closeConfirmed first lets the update's shutdown pass the Closing handler.
        updates = new SoftwareUpdates(() => Dispatcher.InvokeAsync(() => { closeConfirmed = true; Application.Current.Shutdown(); }));
        // Status text from the updater is set through the dispatcher.
        updates.Changed += text => Dispatcher.InvokeAsync(() => status.Text = text);
        _ = updates.RunAsync();
    }

    /// <summary>The opening scene held at one moment.</summary>
    public void ShowOpening(double seconds) { opening.Visibility = Visibility.Visible; opening.Seconds = seconds; opening.InvalidateVisual(); }

    /// <summary>Closes a window that was only built for a preview, skipping the safe-close steps.</summary>
    public void ClosePreview() { previewClosing = true; Close(); }

    /// <summary>
    /// Ends a running take (it joins the session), asks before unsaved work is lost, stops
    /// playback, installs a ready update, saves the preferences, then closes.
    /// </summary>
    async Task SafeCloseAsync()
    {
        closing = true;
        try
        {
            // A take that fails to finish is reported, and closing continues to the unsaved-work
            // question.
            if (recording) { try { await FinishRecording(); } catch (Exception exception) { status.Text = exception.Message; } }
            // Declining returns through the finally, so the window stays open and another close
            // can start.
            if (!Discard()) return;
            engine.StopPlayback();
            // Applying the update gets at most 1.5 s; a timeout or error does not stop the close.
            if (updates != null) { try { await updates.ApplyOnSafeCloseAsync().WaitAsync(TimeSpan.FromSeconds(1.5)); } catch (Exception) { } }
            try { preferences.Save(); } catch (IOException) { }
        }
        finally { closing = false; }
        closeConfirmed = true; Close();
    }

    /// <summary>Update &amp; restart: the session is kept for the restarted studio before the installer runs.</summary>
    async Task UpdateAndRestart()
    {
        if (updates == null) throw new InvalidOperationException("Updates start once the studio is open.");
        if (recording) throw new InvalidOperationException("Stop recording before updating.");
        await updates.UpdateAndRestartAsync(() =>
        {
            // The token names both the folder holding the session copy and the JSON file that
            // records the project path, playhead, unsaved state and UTC time.
            string token = Guid.NewGuid().ToString("N"), folder = Path.Combine(ResumeFolder, token);
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, session.Name + ".valvalin");
            ProjectStore.Save(session, copy);
            File.WriteAllText(Path.Combine(ResumeFolder, token + ".json"), JsonSerializer.Serialize(new UpdateResumeInfo(copy, projectPath, timeline.Playhead, dirty, DateTime.UtcNow)));
            updates.SetResumeToken(token);
            // Returning true tells the updater the session was kept.
            return Task.FromResult(true);
        });
    }

    /// <summary>Reopens what Update &amp; restart kept: the saved project if nothing was unsaved, else the kept copy.</summary>
    public Task RestoreAfterUpdateAsync(string token)
    {
        // The token is checked by UpdateResume.ValidateToken before it becomes part of the file
        // path.
        string info = Path.Combine(ResumeFolder, UpdateResume.ValidateToken(token) + ".json");
        var kept = JsonSerializer.Deserialize<UpdateResumeInfo>(File.ReadAllText(info)) ?? throw new InvalidDataException("The kept session is unreadable.");
        // Kept sessions older than seven days are refused.
        if (DateTime.UtcNow - kept.CreatedUtc > TimeSpan.FromDays(7)) throw new InvalidDataException("The kept session is too old to restore automatically.");
        // The saved project is reopened only if nothing was unsaved and it still exists; otherwise
        // the kept copy is.
        bool project = !kept.Dirty && kept.ProjectPath != "" && File.Exists(kept.ProjectPath);
        Open(project ? kept.ProjectPath : kept.Recovery);
        // Open set projectPath to whichever file it read, so the original path is put back.
        // Changed then restores the unsaved mark.
        projectPath = kept.ProjectPath; dirty = kept.Dirty; Move(kept.Position);
        if (dirty) Changed();
        File.Delete(info);
        status.Text = "Updated. Your session is back where you left it.";
        return Task.CompletedTask;
    }

    /// <summary>A 16-second demo loop as the session's first clip.</summary>
    public async Task CreateDemoAsync()
    {
        string file = Path.Combine(SessionMediaFolder, "Demo-" + Guid.NewGuid().ToString("N")[..8] + ".wav");
        await Task.Run(() => AudioFiles.Demo(file));
        // Load does not clear the undo stack, and the import that follows is one undo step.
        Load(new Session { Name = "Demo session", Bpm = 120, LoopEnd = 8 });
        await Import(file, "Demo groove");
    }

    /// <summary>A session made by the song starter, for the tool previews.</summary>
    public Session ProductionVisualSession => productionVisual ?? throw new InvalidOperationException("Prepare the preview session first.");

    public async Task PrepareProductionVisualAsync()
    {
        string folder = Path.Combine(SessionMediaFolder, "Preview");
        // The session goes into a "Preview" subfolder of this session's media folder, and the
        // current session is not changed.
        productionVisual = await Task.Run(() => SongStarter.Create(SongStarter.Styles[0], folder, 96, 9, true));
    }

    /// <summary>The voice window around one audio file, analysed and with a tuned preview.</summary>
    public async Task<Window> CreatePitchVisualPreviewAsync(string audioFile)
    {
        var clip = new AudioTrack { File = audioFile, Name = Path.GetFileNameWithoutExtension(audioFile) };
        AudioFiles.Inspect(clip);
        // This replaces the current session without an undo snapshot.
        Load(new Session { Name = "Voice preview", Tracks = [clip] });
        var window = new StudioAssistantWindow(this, session, clip, SessionMediaFolder, Replace) { Width = 1180, Height = 880 };
        await window.PrepareVisualPreviewAsync();
        return window;
    }
}
