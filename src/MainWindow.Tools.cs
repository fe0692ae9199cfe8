/*
 * Opens the studio's tool windows and folds what each returns into the session. Modal windows go
 * through Show, which stops playback first and counts only an explicit OK. Results land in one of
 * three ways: Edit snapshots the session for undo and then changes it, Put adds or swaps one clip
 * inside such an Edit, and Replace swaps in a whole session. MIDI results first go through Render,
 * which writes a new WAV into the session media folder and builds the clip. Some windows instead
 * take a callback, such as Import, Put or Replace, and run it while they stay open.
 */
using System.Windows;

namespace Valvalin;

/// <summary>The studio's tool windows: each opens from a menu or a clip command, and what it hands back changes the session as one undo step.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Only a DialogResult of true counts; false, or a window closed without a result (null), is
    /// treated as cancel.
    /// </summary>
    bool Show(Window window) { engine.StopPlayback(); return window.ShowDialog() == true; }

    /// <summary>A MIDI clip: the pattern rendered with its sound (its VST3 instrument when it names one), fitted to the session's tempo.</summary>
    async Task<AudioTrack> Render(MidiPattern pattern, double bpm, string name, AudioTrack? replacing, string rendered = "")
    {
        // Each render gets a fresh GUID-named file, so it never overwrites audio that another clip
        // or a stored undo snapshot still names.
        string file = Path.Combine(SessionMediaFolder, "Instrument-" + Guid.NewGuid().ToString("N") + ".wav");
        // There are three sources, in order: a file the plugin window already rendered is copied,
        // a pattern naming a VST3 module runs in an isolated job with its state and parameters,
        // and anything else uses the built-in renderer off the UI thread.
        if (rendered != "") File.Copy(rendered, file);
        else if (pattern.VstModule != "") await VstPlugins.RunIsolatedAsync(new PluginJob { Module = pattern.VstModule, StateBase64 = pattern.VstState, Parameters = pattern.VstParameters, Midi = pattern, Bpm = bpm, Output = file }, SessionMediaFolder);
        else await Task.Run(() => MidiStudio.Render(pattern, bpm, file));
        // A re-render stays where the old clip was; a new clip starts at the playhead.
        double position = replacing?.Position ?? timeline.Playhead;
        await Task.Run(() => BeatWarp.FitInstrument(file, bpm, position, session));
        // The clip being replaced is still in the session, and Put snapshots it only later.
        // Changing a copy keeps the new values out of that undo snapshot.
        var clip = replacing == null ? new AudioTrack { Name = name, Color = "#AD99FF" } : ClipEdits.Copy(replacing);
        // The new file makes the old trim, original file and retained files meaningless, so they
        // are cleared. Inspect then reads the new file, as it does for imports and takes.
        clip.File = file; clip.Midi = pattern; clip.Position = position; clip.SourceIn = 0; clip.SourceOut = 0; clip.OriginalFile = ""; clip.RetainedFiles = [];
        AudioFiles.Inspect(clip);
        return clip;
    }

    /// <summary>
    /// The swap is by Id and keeps the clip's index, so track order holds. When there is nothing to
    /// replace, or it has left the session (index -1), the clip is appended instead. The Task
    /// return lets windows take Put as a callback.
    /// </summary>
    Task Put(AudioTrack clip, AudioTrack? replacing)
    {
        Edit(() =>
        {
            int index = replacing == null ? -1 : session.Tracks.FindIndex(t => t.Id == replacing.Id);
            if (index >= 0) session.Tracks[index] = clip; else session.Tracks.Add(clip);
            timeline.SelectedId = clip.Id;
        });
        return Task.CompletedTask;
    }

    async Task BeatTool(AudioTrack? clip)
    {
        // The banks remember the notes they made; piano-roll edits since then are replaced only when the user agrees.
        if (clip?.Midi?.BeatProject is { } project && project.GeneratedNotesHash != BeatProject.NotesHash(clip.Midi.Notes)
            && !StudioDialog.Confirm(this, "This beat's notes were edited in the piano roll. Beat Director replaces them with its banks when you keep the beat. Continue?")) return;
        // A beat that already exists reopens with its banks; null starts a new one.
        var beat = new BeatStudioWindow(this, session.Bpm, clip?.Midi?.BeatProject);
        if (!Show(beat)) return;
        var pattern = beat.Pattern;
        // Render finishes before Put runs, so a failed render leaves the session and the undo
        // stack as they were.
        await Put(await Render(pattern, session.Bpm, "Beat", clip), clip);
    }

    async Task MidiCaptureTool()
    {
        var keys = new MidiCaptureWindow(this, session.Bpm);
        // A capture that produced no pattern ends here; otherwise the piano roll opens on it as a
        // new clip (no clip to replace).
        if (Show(keys) && keys.Pattern != null) await MidiEdit(keys.Pattern, null);
    }

    Task MidiTool(AudioTrack? clip) => MidiEdit(clip?.Midi, clip);

    async Task MidiEdit(MidiPattern? pattern, AudioTrack? clip)
    {
        var editor = new MidiEditorWindow(this, pattern, session.Bpm);
        if (!Show(editor)) return;
        // The editor's own tempo is used, not the session's. An empty RenderedPluginFile sends
        // Render to the plugin or built-in path.
        await Put(await Render(editor.Pattern, editor.Tempo, "Keys", clip, editor.RenderedPluginFile), clip);
    }

    async Task SoundTool(string instrument)
    {
        // The selected clip is reused only when its pattern uses this same instrument.
        var clip = session.Tracks.FirstOrDefault(t => t.Id == timeline.SelectedId && t.Midi?.Instrument == instrument);
        // Without such a clip, the default is a 4-beat pattern with one note 60 at beat 0, two
        // beats long. Only the sampler instrument gets a Sampler object.
        var pattern = clip?.Midi ?? new MidiPattern { Instrument = instrument, Beats = 4, Notes = [new() { Beat = 0, Length = 2, Note = 60 }], Sampler = instrument == "VALVALIN Sampler" ? new() : null };
        var design = new SoundDesignWindow(this, pattern);
        if (!Show(design)) return;
        await Put(await Render(design.Pattern, session.Bpm, design.Pattern.Instrument, clip), clip);
    }

    Task LibraryTool() { new SoundLibraryWindow(this, (file, name) => Import(file, name)).ShowDialog(); return Task.CompletedTask; }

    /// <summary>
    /// Portal downloads are analysed, so a first clip can set the session's tempo and key.
    /// </summary>
    Task PortalTool() { new BeatPortalWindow(this, (file, title) => Import(file, title, analyse: true)).ShowDialog(); return Task.CompletedTask; }

    Task SongStarterTool()
    {
        if (recording) throw new InvalidOperationException("Stop recording first.");
        new SongStarterWindow(this, async (style, bpm, root, minor, cancellation) =>
        {
            // The folder is read here on the UI thread because SessionMediaFolder may create it
            // and set a field. The worker only gets the string.
            string folder = SessionMediaFolder;
            var created = await Task.Run(() => SongStarter.Create(style, folder, bpm, root, minor, cancellation), cancellation);
            await Replace(created);
            status.Text = "Your starting song is ready. Undo returns to the previous session.";
        }).ShowDialog();
        return Task.CompletedTask;
    }

    Task MarkersTool()
    {
        var markers = new MarkersWindow(this, session);
        if (Show(markers)) Edit(() => session.Markers = markers.Markers);
        return Task.CompletedTask;
    }

    Task TempoTool()
    {
        new TempoMapWindow(this, session, async (points, align, cancellation) =>
        {
            // The session and folder are captured before leaving the UI thread. The retempo works
            // from this session and hands back a new one, which Replace installs as one undo step.
            var source = session; string folder = SessionMediaFolder;
            var result = await Task.Run(() => BeatWarp.Retempo(source, points, folder, align, cancellation), cancellation);
            await Replace(result);
        }).ShowDialog();
        return Task.CompletedTask;
    }

    Task CompTool()
    {
        var selected = Selected();
        // The && binds tighter than ||. A clip counts as a take when it shares the selected clip's
        // lane, or when both share a take group that is not empty.
        var takes = session.Tracks.Where(t => t.LaneKey == selected.LaneKey || selected.TakeGroup != "" && t.TakeGroup == selected.TakeGroup).ToList();
        var comp = new CompEditorWindow(this, takes);
        // A comp with no clips is treated like a cancel.
        if (!Show(comp) || comp.Clips.Count == 0) return Task.CompletedTask;
        // The comp plays on its own new lane; the takes it was built from stay, silent.
        Edit(() => { foreach (var take in takes) take.TakeActive = false; session.Tracks.AddRange(comp.Clips); timeline.SelectedId = comp.Clips[0].Id; });
        return Task.CompletedTask;
    }

    Task BeatFitTool()
    {
        var selected = Selected();
        // Each fitted result replaces the selected clip through Put, so every fit is its own undo
        // step.
        new BeatFitWindow(this, session, selected, SessionMediaFolder, fitted => Put(fitted, selected)).ShowDialog();
        return Task.CompletedTask;
    }

    Task AutomationTool(AudioTrack clip)
    {
        var automation = new AutomationEditorWindow(this, clip);
        // Gain and pan are written in one Edit, so one undo restores both.
        if (Show(automation)) Edit(() => { clip.GainAutomation = automation.Gain; clip.PanAutomation = automation.Pan; });
        return Task.CompletedTask;
    }

    Task ShapeVoice()
    {
        var selected = Selected();
        // Passing Replace lets the assistant hand back a complete session as a single undo step.
        new StudioAssistantWindow(this, session, selected, SessionMediaFolder, Replace).ShowDialog();
        return Task.CompletedTask;
    }

    Task ProducerTool()
    {
        var selected = Selected();
        new ProducerWindow(this, session, selected.Id, SessionMediaFolder, Replace).ShowDialog();
        return Task.CompletedTask;
    }

    Task StemTool()
    {
        var selected = Selected();
        new StemStudioWindow(this, selected, SessionMediaFolder, stems =>
        {
            // The stems play in place of the original, which stays on its lane, muted.
            Edit(() => { foreach (var stem in stems) { stem.Position = selected.Position; session.Tracks.Add(stem); } selected.Mute = true; });
            return Task.CompletedTask;
        }).ShowDialog();
        return Task.CompletedTask;
    }

    Task RackTool()
    {
        var selected = Selected();
        var rack = new NativeRackWindow(this, session, selected);
        if (Show(rack)) Edit(() => selected.Effects = rack.Effects);
        return Task.CompletedTask;
    }

    async Task PluginTool()
    {
        var selected = Selected();
        // A clip with a MIDI pattern gets the plugin as its instrument and is re-rendered. Any
        // other clip has its audio processed by the plugin.
        bool instrument = selected.Midi != null;
        var plugin = new PluginStudioWindow(this, SessionMediaFolder, selected, session.Bpm, instrument, selected.Midi?.VstModule ?? "", selected.Midi?.VstState ?? "",
            (selected.Midi?.VstParameters ?? []).Select(p => new PluginParameter(p.Key, "", p.Value)));
        // An empty PreviewFile means nothing was rendered, so there is nothing to keep.
        if (!Show(plugin) || plugin.PreviewFile == "") return;
        if (instrument)
        {
            var pattern = ClipEdits.Copy(selected).Midi!; pattern.VstModule = plugin.ModulePath; pattern.VstState = plugin.StateBase64; pattern.VstParameters = plugin.ParameterValues;
            // The preview file is handed to Render, so it is copied instead of running the plugin
            // again.
            await Put(await Render(pattern, session.Bpm, selected.Name, selected, plugin.PreviewFile), selected);
            return;
        }
        // The processed audio replaces the clip's file with its timing kept (latency is trimmed), so
        // the clip's automation stays; the source it came from is retained.
        var processed = ClipEdits.Copy(selected);
        BeatWarp.Retain(processed);
        // The trim is reset because the processed file replaces the old source.
        processed.File = plugin.PreviewFile; processed.SourceIn = 0; processed.SourceOut = 0;
        AudioFiles.Inspect(processed);
        await Put(processed, selected);
    }

    Task MixTool()
    {
        var mix = new MixDeskWindow(this, session);
        if (Show(mix)) return Replace(mix.Result);
        return Task.CompletedTask;
    }

    /// <summary>
    /// This window is opened directly rather than through Show, so playback is stopped here.
    /// </summary>
    Task MasterTool() { engine.StopPlayback(); new MasterStudioWindow(this, session).ShowDialog(); return Task.CompletedTask; }

    /// <summary>
    /// This window is modeless, so playback continues and the session can change while it is open.
    /// </summary>
    Task CoachTool() { new SongCoachWindow(this, session).Show(); return Task.CompletedTask; }

    /// <summary>Setup: the recording and monitoring preferences, and the session's offset and loop.</summary>
    Task Settings()
    {
        // The window shows the current values, and every one of them is read back only on OK.
        if (recording) throw new InvalidOperationException("Stop recording before changing the setup.");
        var setup = new StudioSettingsWindow(this, session, preferences.Monitor, preferences.TuneMonitor, preferences.RecordAsTake, loop.IsChecked == true, timeline.SnapEnabled,
            preferences.LivePitch, preferences.UseAsio, preferences.AsioDriver, preferences.AsioInputChannel, preferences.MonitorRack, preferences.LiveRack, preferences.MonitorPlugins);
        if (!Show(setup)) return Task.CompletedTask;
        preferences.Monitor = setup.Monitor; preferences.TuneMonitor = setup.Tune; preferences.RecordAsTake = setup.RecordAsTake;
        // Math.Max keeps the ASIO channel from going below zero; for example, -1 is stored as 0.
        preferences.LivePitch = setup.LiveSettings; preferences.UseAsio = setup.UseAsio; preferences.AsioDriver = setup.AsioDriver; preferences.AsioInputChannel = Math.Max(0, setup.InputChannel);
        preferences.MonitorRack = setup.MonitorRack; preferences.LiveRack = setup.LiveRack; preferences.MonitorPlugins = setup.MonitorPlugins;
        // Preferences are saved straight away and are not part of undo.
        preferences.Save();
        // Loop and snap are view state, so they change outside the undo stack.
        loop.IsChecked = setup.Loop; timeline.SnapEnabled = setup.Snap; timeline.ShowLoop = setup.Loop; timeline.InvalidateVisual();
        // Only the offset and loop range live in the session. An Edit runs only when one of them
        // differs, so an unchanged setup adds no undo step and no unsaved mark.
        if (setup.Offset != session.RecordingOffsetMs || setup.LoopStart != session.LoopStart || setup.LoopEnd != session.LoopEnd)
            Edit(() => { session.RecordingOffsetMs = setup.Offset; session.LoopStart = setup.LoopStart; session.LoopEnd = setup.LoopEnd; });
        status.Text = "Setup kept."; return Task.CompletedTask;
    }
}
