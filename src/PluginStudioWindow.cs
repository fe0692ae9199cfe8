/*
 * A WPF dialog for choosing a VST3 plugin, reading its parameters, opening its editor and
 * rendering a processed preview of one track. All plugin work runs through
 * VstPlugins.RunIsolatedAsync in a separate worker, which returns its results as a file. Every
 * button action runs inside Busy, which locks the controls, creates the token that Stop cancels
 * and restores the controls afterwards. Parameter values live both in allValues and in the
 * sliders, and ParameterValues merges the two. Moving a slider or taking an editor result clears
 * the preview, so Apply only accepts a freshly rendered preview.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Valvalin;

public sealed class PluginStudioWindow : Window
{
    readonly MainWindow owner;
    readonly string folder;
    readonly AudioTrack source;
    readonly double bpm;
    readonly bool instrument;
    readonly TextBox module;
    readonly StackPanel parameters;
    /// <summary>
    /// Sliders keyed by parameter id, one for each shown parameter only.
    /// </summary>
    readonly Dictionary<uint, Slider> values = new();
    readonly TextBlock status;
    /// <summary>
    /// Created for each Busy call and disposed in its finally block. It is null while idle, so Stop
    /// and Closing then cancel nothing.
    /// </summary>
    CancellationTokenSource? operation;
    /// <summary>
    /// Set by Closing while work is running. Busy's finally block calls Close once the work ends.
    /// </summary>
    bool closeRequested;
    readonly Button cancelOperation;
    /// <summary>
    /// Every known value by id, including parameters beyond the slider cap and values seeded from
    /// the constructor.
    /// </summary>
    readonly Dictionary<uint, double> allValues = new();
    readonly AudioEngine audition;
    /// <summary>
    /// Buttons disabled while Busy runs.
    /// </summary>
    readonly List<Button> actions = new();
    public string StateBase64 { get; private set; } = "";
    /// <summary>
    /// An empty string means there is no current preview. Apply and "Play preview" both test for
    /// it.
    /// </summary>
    public string PreviewFile => previewFile;
    string previewFile = "";
    public string ModulePath => module.Text;
    /// <summary>
    /// Starts from a copy of allValues and then overwrites it with slider positions. For example,
    /// allValues {1: 0.2, 2: 0.5} with slider 1 at 0.8 gives {1: 0.8, 2: 0.5}.
    /// </summary>
    public Dictionary<uint, double> ParameterValues
    {
        get
        {
            var result = new Dictionary<uint, double>(allValues);
            foreach (var slider in values) result[slider.Key] = slider.Value.Value;
            return result;
        }
    }
    /// <summary>
    /// Lets Busy reject a second action while one is still running.
    /// </summary>
    bool working;
    readonly Button apply;
    /// <summary>
    /// Clears state, preview and both value maps, so later editor and render jobs start from the
    /// newly inspected plugin rather than the previous module.
    /// </summary>
    async Task Inspect()
    {
        StateBase64 = ""; previewFile = "";
        parameters.Children.Clear(); values.Clear(); allValues.Clear();
        status.Text = "Reading plugin parameters in an isolated worker…";
        var get = new PluginJob { Module = module.Text, InspectOnly = true,
            Midi = instrument ? source.Midi : null };
        // The worker writes its result to a file and returns the path, which is read next.
        var file = await VstPlugins.RunIsolatedAsync(get, folder, operation?.Token ?? CancellationToken.None);
        // If the file deserializes to null, an empty list is used and no controls are shown.
        var inspected = JsonSerializer.Deserialize<List<PluginParameter>>(File.ReadAllText(file)) ?? new();
        foreach (var parameter in inspected) allValues[parameter.Id] = parameter.Value;
        // Caps the sliders at 512. With 600 parameters, 88 exist only in allValues but are still
        // sent with every job.
        var shown = inspected.Count > 512 ? inspected.Take(512) : inspected;
        foreach (var parameter in shown)
        {
            // P0 shows the normalized value as a whole percentage, so 0.25 appears as about 25%.
            var label = new TextBlock { Text = $"{parameter.Name} · {parameter.Value:P0}",
                Foreground = Brushes.White, Margin = new Thickness(0, 10, 0, 3) };
            var slider = new Slider { Minimum = 0, Maximum = 1, Value = parameter.Value };
            // Each handler captures its own parameter and label. Any change, including one made by
            // OpenEditor, invalidates the preview and disables Apply.
            slider.ValueChanged += (_, _) =>
            {
                label.Text = $"{parameter.Name} · {slider.Value:P0}";
                previewFile = ""; apply.IsEnabled = false;
            };
            parameters.Children.Add(label); parameters.Children.Add(slider);
            values[parameter.Id] = slider;
        }
        status.Text = $"{inspected.Count} parameters found. Adjust controls, then Render preview. Controls are normalized 0–100%.";
    }
    async Task OpenEditor()
    {
        // An empty or blank module path fails here, before any worker starts.
        if (string.IsNullOrWhiteSpace(module.Text)) throw new InvalidOperationException("Choose a plugin first.");
        status.Text = "The plugin editor is opening in its own process. Keep its parameters to return them here.";
        // Sends the current state and the merged values, so the editor opens where the user left
        // off.
        var job = new PluginJob
        {
            Module = module.Text, Midi = instrument ? source.Midi : null,
            Bpm = bpm, OpenEditor = true, StateBase64 = StateBase64,
            Parameters = ParameterValues
        };
        var file = await VstPlugins.RunIsolatedAsync(job, folder, operation?.Token ?? CancellationToken.None);
        var reply = JsonSerializer.Deserialize<PluginEditorReply>(File.ReadAllText(file));
        if (reply == null) throw new InvalidDataException("Plugin editor did not return valid settings.");
        // If the editor was not applied, state, values and preview are left untouched.
        if (!reply.Applied) { status.Text = "Editor cancelled. Your existing parameters and preview remain unchanged."; return; }
        // Validation runs before the stored state is replaced, so a rejected state keeps the old
        // one.
        PluginState.Validate(reply.StateBase64);
        StateBase64 = reply.StateBase64;
        foreach (var parameter in reply.Parameters)
        {
            // Accepts only finite values in the range 0 to 1. NaN and infinity throw.
            if (!double.IsFinite(parameter.Value) || parameter.Value < 0 || parameter.Value > 1)
                throw new InvalidDataException("Plugin returned invalid parameter values.");
            allValues[parameter.Id] = parameter.Value;
            // Ids that have no slider update allValues only.
            if (values.TryGetValue(parameter.Id, out var slider)) slider.Value = parameter.Value;
        }
        previewFile = ""; apply.IsEnabled = false;
        status.Text = "Plugin parameters returned. Render a fresh preview before applying.";
    }
    /// <summary>
    /// Runs the source range through the plugin into a new WAV file inside folder.
    /// </summary>
    async Task Render()
    {
        if (string.IsNullOrWhiteSpace(module.Text)) throw new InvalidOperationException("Choose a VST3 plugin first.");
        // A GUID in "N" format gives each render a distinct file name.
        var file = Path.Combine(folder, $"Plugin-{Guid.NewGuid():N}.wav");
        status.Text = "Rendering plugin audio in isolated process…";
        var job = new PluginJob { Module = module.Text, Input = source.File,
            SourceIn = source.SourceIn, SourceOut = source.SourceOut, Output = file,
            StateBase64 = StateBase64, Bpm = bpm, Midi = instrument ? source.Midi : null,
            Parameters = ParameterValues };
        await VstPlugins.RunIsolatedAsync(job, folder, operation?.Token ?? CancellationToken.None);
        // Set only after the awaited worker returns. A failed or cancelled render leaves the
        // previous value.
        previewFile = file;
        status.Text = "Preview ready. Latency compensated; up to one second of tail retained. Audition before applying.";
    }
    /// <summary>
    /// Builds a one-track session with the source's gain and pan and plays it from the start.
    /// </summary>
    async Task Play(string file, double start, double end)
    {
        var candidate = new AudioTrack { File = file, SourceIn = start, SourceOut = end,
            Gain = source.Gain, Pan = source.Pan };
        AudioFiles.Inspect(candidate);
        await audition.PlayAsync(new Session { Tracks = new() { candidate } }, 0, -1, false);
    }
    /// <summary>
    /// Returns at once if work is already running. Errors are shown in status and are not rethrown.
    /// </summary>
    async Task Busy(Func<Task> action)
    {
        if (working) return;
        working = true; operation = new(); cancelOperation.IsEnabled = true;
        foreach (var button in actions) button.IsEnabled = false;
        foreach (var slider in values.Values) slider.IsEnabled = false;
        // Stops any audition before the new action starts.
        audition.StopPlayback();
        try { await action(); }
        catch (Exception e) { status.Text = e.Message; }
        finally
        {
            working = false; operation?.Dispose(); operation = null; cancelOperation.IsEnabled = false;
            foreach (var button in actions) button.IsEnabled = true;
            foreach (var slider in values.Values) slider.IsEnabled = true;
            // Re-enables Apply only when a preview exists.
            if (apply != null) apply.IsEnabled = previewFile != "";
            // working is false at this point, so the Closing handler lets this deferred close
            // proceed.
            if (closeRequested) Close();
        }
    }
    /// <summary>
    /// Wraps the action in Busy and registers the button so Busy locks it.
    /// </summary>
    Button Action(string label, Func<Task> action)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) => await Busy(action);
        actions.Add(button);
        return button;
    }
    async Task BrowseBundle()
    {
        var dialog = new OpenFileDialog { Filter = "VST3 binary|*.vst3",
            Title = "Choose your installed VST3 plugin" };
        // A cancelled dialog returns without changing the module path.
        if (dialog.ShowDialog(this) != true) return;
        module.Text = dialog.FileName;
        await Inspect();
    }
    async Task BrowseUnpacked()
    {
        var dialog = new OpenFolderDialog { Title = "Choose an installed .vst3 plugin folder" };
        if (dialog.ShowDialog(this) != true) return;
        module.Text = dialog.FolderName;
        await Inspect();
    }
    async Task UseRack()
    {
        module.Text = StandalonePlugins.OriginalRack;
        await Inspect();
    }
    /// <summary>
    /// Runs synchronously and returns a completed task so it fits Busy. Busy reports any exception
    /// from Export in the status line.
    /// </summary>
    Task ExportStandalone()
    {
        var dialog = new OpenFolderDialog { Title = "Choose a VST3 scan folder for your other music software" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        var existing = Path.Combine(dialog.FolderName, "ValvalinOriginalRack.vst3");
        // Asks for confirmation only when a bundle with that name already exists in the chosen
        // folder.
        if (Directory.Exists(existing) &&
            !StudioDialog.Confirm(this, "Update the VALVALIN VST3 bundle in this folder? Close other music software first.", "VALVALIN"))
            return Task.CompletedTask;
        var installed = StandalonePlugins.Export(dialog.FolderName);
        status.Text = $"Original VALVALIN VST3 exported to {installed}. Rescan plugins in your other music software.";
        return Task.CompletedTask;
    }
    public PluginStudioWindow(MainWindow owner, string folder, AudioTrack source, double bpm, bool instrument,
        string module, string state, IEnumerable<PluginParameter> initial)
    {
        this.owner = owner;
        this.folder = folder;
        this.source = source;
        this.bpm = bpm;
        this.instrument = instrument;
        StateBase64 = state;
        // Seeds allValues without creating sliders, so until Inspect runs, ParameterValues is just
        // these initial values.
        foreach (var parameter in initial) allValues[parameter.Id] = parameter.Value;
        audition = new AudioEngine();
        Width = 640; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Black; Title = $"{VstPlugins.DisplayIdentity(module)} · VALVALIN"; Icon = owner.Icon;
        var root = new DockPanel { Margin = new Thickness(22) };
        root.Children.Add(new TextBlock { Text = "CHOOSE ANY INSTALLED VST3 PLUGIN", Foreground = new SolidColorBrush(Theme.Accent), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        root.Children.Add(new TextBlock { Text = "Open its native editor in a crash-isolated process, then return tempo-aware preview audio and parameters to VALVALIN.", Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        var sourceLabel = new TextBlock { Text = $"Using {(instrument ? "notes + tempo" : "selected song audio + tempo")}.", Foreground = new SolidColorBrush(Color.FromRgb(176, 184, 201)), Margin = new Thickness(0, 8, 0, 10) };
        DockPanel.SetDock(sourceLabel, Dock.Top); root.Children.Add(sourceLabel);
        // Assigns the field; the constructor parameter of the same name holds the initial path.
        this.module = new TextBox { Text = module, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(6, 10, 16)), BorderBrush = new SolidColorBrush(Theme.Line), BorderThickness = new Thickness(0, 0, 0, 1), FontFamily = new FontFamily("Cascadia Mono") };
        var picker = new Button { Content = "Bundle" }; picker.Click += async (_, _) => await Busy(BrowseBundle);
        actions.Add(picker);
        var folderButton = new Button { Content = "Folder" }; folderButton.Click += async (_, _) => await Busy(BrowseUnpacked);
        actions.Add(folderButton);
        var rack = new Button { Content = "Use VALVALIN Original" }; rack.Click += async (_, _) => await Busy(UseRack);
        rack.ToolTip = "A no-cost VALVALIN built-in that saves as a standard VST3 in any DAW or music app.";
        actions.Add(rack);
        var exportRack = new Button { Content = "Export Original VST3" }; exportRack.Click += async (_, _) => await Busy(ExportStandalone);
        exportRack.ToolTip = "Copy an original VALVALIN VST3 to your other music software's scan folder.";
        actions.Add(exportRack);
        // Shares BrowseUnpacked with the Folder button.
        var vendorRack = new Button { Content = "Other vendor VST3" }; vendorRack.Click += async (_, _) => await Busy(BrowseUnpacked);
        vendorRack.ToolTip = "Choose another vendor's .vst3 bundle or unpacked folder through your normal such a plugin's own usual DAW VST Scan. VALVALIN ships only its original VALVALIN Original plugin.";
        actions.Add(vendorRack);
        var path = new DockPanel { Margin = new Thickness(0, 0, 0, 10) }; DockPanel.SetDock(path, Dock.Top);
        var pickers = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        pickers.Children.Add(picker); pickers.Children.Add(folderButton); pickers.Children.Add(rack); pickers.Children.Add(exportRack); pickers.Children.Add(vendorRack);
        path.Children.Add(pickers); path.Children.Add(this.module);
        root.Children.Add(path);
        status = new TextBlock { Text = "Click Inspect plugin, then render the result you like.", Foreground = Brushes.White }; DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        parameters = new StackPanel(); root.Children.Add(new ScrollViewer { Content = parameters, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var inspect = Action("Inspect plugin", Inspect); buttons.Children.Add(inspect);
        var editor = Action("Open plugin editor", OpenEditor); buttons.Children.Add(editor);
        // Kept out of actions so it stays enabled during Busy. Clicking it cancels the current
        // token.
        cancelOperation = new Button { Content = "Stop", IsEnabled = false, Margin = new Thickness(10, 0, 10, 0), ToolTip = "Terminate the currently isolated plugin worker." };
        cancelOperation.Click += (_, _) => operation?.Cancel();
        buttons.Children.Add(cancelOperation);
        var render = Action("Render preview", Render); buttons.Children.Add(render);
        var play = new Button { Content = "Hear original", Margin = new Thickness(10, 0, 8, 0) };
        play.ToolTip = "Play the selected dry source audio.";
        play.Click += async (_, _) => await Busy(() => Play(source.File, source.SourceIn, source.SourceOut));
        actions.Add(play); buttons.Children.Add(play);
        var preview = new Button { Content = "Play preview", Margin = new Thickness(0, 0, 10, 0) };
        preview.ToolTip = "Play the latest processed preview clip.";
        // With no preview, the action completes without playing anything.
        preview.Click += async (_, _) => await Busy(() => previewFile == "" ? Task.CompletedTask : Play(previewFile, 0, 0));
        actions.Add(preview); buttons.Children.Add(preview);
        var stop = new Button { Content = "Stop audio", Margin = new Thickness(0, 0, 10, 0) };
        stop.ToolTip = "Stop original or processed listening immediately.";
        // Routed through Busy, which already stops playback. The click is ignored while other work
        // runs.
        stop.Click += async (_, _) => await Busy(() => { audition.StopPlayback(); return Task.CompletedTask; });
        actions.Add(stop); buttons.Children.Add(stop);
        apply = StudioDialog.Button("Apply", true);
        // Ignored while work runs or when no preview exists. Setting DialogResult closes the
        // dialog.
        apply.Click += (_, _) => { if (!working && previewFile != "") DialogResult = true; };
        buttons.Children.Add(apply); buttons.Children.Add(StudioDialog.Button("Cancel", false, result: false));
        Content = root;
        // The audition engine is disposed only after the window has closed.
        Closed += (_, _) => audition.Dispose();
        // While work runs, the close is cancelled and recorded, and the worker is cancelled. Busy
        // closes the window when the work finishes.
        Closing += (_, e) =>
        {
            if (!working) return;
            e.Cancel = true;
            closeRequested = true;
            operation?.Cancel();
            status.Text = "Stopping the isolated plugin worker…";
        };
    }
}
