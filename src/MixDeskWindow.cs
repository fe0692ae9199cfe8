/*
 * Shows a modal mixing window in which every control edits Result, which starts as
 * ProjectStore.Clone of the session passed in. The mode combo picks tracks, buses or master.
 * Changing it calls Refresh, which refills the selection list and calls Build. Build stops any
 * preview and rebuilds the detail panel for the selected item. Keep runs MixRouting.Validate and
 * closes with DialogResult true only if it does not throw. The preview engine is disposed when the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

public sealed class MixDeskWindow : Window
{
    /// <summary>
    /// Pairs a stored Id with a display name; ToString returns Name so combo boxes show the name
    /// while Pick passes the Id to its callback.
    /// </summary>
    private sealed record Choice(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Preview engine used only by this window; Build and the level and pan sliders stop it, and
    /// the Closed handler disposes it.
    /// </summary>
    private readonly AudioEngine audition = new();
    private readonly MainWindow studio;
    private readonly StackPanel detail = new();
    private readonly ListBox selection = new() { MinWidth = 225, Background = new SolidColorBrush(Color.FromRgb(12,22,37)), Foreground = Brushes.LightCyan, BorderThickness = new Thickness(0)};
    private readonly ComboBox mode = new();
    private readonly TextBlock status = new() { Foreground = Brushes.LightCyan, TextWrapping = TextWrapping.Wrap };
    public Session Result { get; }

    public MixDeskWindow(MainWindow owner, Session session)
    {
        studio = owner;
        Result = ProjectStore.Clone(session);
        // Merging the owner's resources lets the main window's styles apply to controls created
        // here.
        Resources.MergedDictionaries.Add(owner.Resources);
        // WPF throws if Owner is set to a window that has never been shown, so the owner is
        // attached only once it is loaded.
        if (owner.IsLoaded) Owner = owner;
        Title = "NEXUS / MIXING & ROUTING";
        Width = 1120; Height = 850; MinWidth = 850; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(24) };
        StackPanel left = new();
        left.Children.Add(SoundDesignControls.Label("VALVALIN / NEXUS MIX DESK", 29));
        left.Children.Add(SoundDesignControls.Label("1  Choose a track.  2  Adjust its level and pan.  3  Keep your mix. Routing, buses and sidechains are optional advanced tools; start by balancing the voice against the beat.", 12));
        // Index order matters: Refresh and Build treat 0 as tracks, 1 as buses and anything else
        // as master.
        foreach (string item in new[] { "Tracks & sends", "Buses & sidechains", "Master & external VST3" }) mode.Items.Add(item);
        mode.SelectionChanged += (_, _) => Refresh();
        left.Children.Add(mode);
        WrapPanel add = new();
        Button addBus = new() { Content = "Add mix bus" };
        // Caps buses at sixteen. The name comes from the count, so with three buses the new one is
        // "Bus 4", and names can repeat after a removal. It then switches to bus mode, refreshes
        // and selects the new last entry.
        addBus.Click += (_, _) => { if (Result.Buses.Count >= 16) status.Text = "Sixteen buses maximum."; else { Result.Buses.Add(new MixBus { Name = "Bus " + (Result.Buses.Count + 1) }); mode.SelectedIndex = 1; Refresh(); selection.SelectedIndex = Result.Buses.Count - 1; } };
        add.Children.Add(addBus);
        Button remove = new() { Content = "Remove selected bus" };
        remove.Click += (_, _) =>
        {
            // Only bus mode maps the list index onto Result.Buses, so any other mode or an empty
            // selection does nothing.
            if (mode.SelectedIndex != 1 || selection.SelectedIndex < 0) return;
            string id = Result.Buses[selection.SelectedIndex].Id;
            Result.Buses.RemoveAt(selection.SelectedIndex);
            // Clears references to the removed bus: tracks routed to it fall back to "" (listed as
            // Master), and their sends to it are dropped.
            foreach (AudioTrack t in Result.Tracks) { if (t.OutputBus == id) t.OutputBus = ""; t.Sends.RemoveAll(s => s.BusId == id); }
            Refresh();
        };
        add.Children.Add(remove);
        left.Children.Add(SoundDesignControls.Advanced(add, "Advanced · create or remove buses"));
        DockPanel.SetDock(left, Dock.Left); root.Children.Add(left);

        StackPanel bottom = new();
        bottom.Children.Add(status);
        WrapPanel actions = new();
        Button play = new() { Content = "▶ Preview mix" };
        // Status is updated only after PlayAsync completes; any exception's message is shown
        // instead.
        play.Click += async (_, _) => { try { await audition.PlayAsync(ProjectStore.Clone(Result), 0, -1, false); status.Text = "Playing this mix preview. After changing settings, preview again to hear the new balance."; } catch (Exception error) { status.Text = error.Message; } };
        actions.Children.Add(play);
        Button stop = new() { Content = "■ Stop" }; stop.Click += (_, _) => audition.StopPlayback(); actions.Children.Add(stop);
        bottom.Children.Add(actions);
        Closed += (_, _) => audition.Dispose();
        Button keep = new() { Content = "Keep this mix" };
        // Validate rejects by throwing; the message is shown and the window stays open for more
        // edits.
        keep.Click += (_, _) => { try { MixRouting.Validate(Result); DialogResult = true; } catch (Exception error) { status.Text = error.Message; } };
        bottom.Children.Add(keep);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);

        Grid grid = new(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) }); grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Also fires when Refresh clears the list; Build then sees index -1 and returns after
        // clearing the detail panel.
        selection.SelectionChanged += (_, _) => Build();
        grid.Children.Add(selection);
        ScrollViewer scroller = new() { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(16,0,0,0) };
        Grid.SetColumn(scroller, 1); grid.Children.Add(scroller);
        root.Children.Add(grid);
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
        // Set last so every control exists when the resulting SelectionChanged runs Refresh.
        mode.SelectedIndex = 0;
    }

    /// <summary>
    /// Items are added in the same order as Result.Tracks or Result.Buses, which lets Build use the
    /// list index directly as a collection index.
    /// </summary>
    private void Refresh()
    {
        selection.Items.Clear();
        if (mode.SelectedIndex == 0) foreach (AudioTrack t in Result.Tracks) selection.Items.Add(t.Name);
        else if (mode.SelectedIndex == 1) foreach (MixBus b in Result.Buses) selection.Items.Add(b.Name);
        else selection.Items.Add("Master bus");
        selection.SelectedIndex = selection.Items.Count > 0 ? 0 : -1;
        Build();
    }

    /// <summary>
    /// Adds a label and combo box to parent, or to the detail panel when parent is null. The box
    /// preselects the choice whose Id equals current, or nothing if none matches. Each later
    /// selection passes that choice's Id to change.
    /// </summary>
    private void Pick(string title, IEnumerable<Choice> choices, string current, Action<string> change, Panel? parent = null)
    {
        Panel target = parent ?? detail;
        target.Children.Add(SoundDesignControls.Label(title, 12));
        ComboBox box = new();
        foreach (Choice choice in choices) box.Items.Add(choice);
        // Set before the handler is attached, so preselecting never calls change.
        box.SelectedItem = box.Items.Cast<Choice>().FirstOrDefault(c => c.Id == current);
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is Choice c) change(c.Id); };
        target.Children.Add(box);
    }

    /// <summary>
    /// Starts with "" for no key, then one entry per distinct LaneKey named after the first track
    /// in that group. For example, A and B on key k1 plus C on k2 give "No external key", "A", "C".
    /// </summary>
    private IEnumerable<Choice> Lanes() => new[] { new Choice("", "No external key") }.Concat(Result.Tracks.GroupBy(t => t.LaneKey).Select(g => new Choice(g.Key, g.First().Name)));

    /// <summary>
    /// A preset replaces the whole effects object through replace and rebuilds the panel so the
    /// controls bind to the new object. The enabled box and module controls edit the passed effects
    /// object in place.
    /// </summary>
    private void Rack(TrackEffects effects, Action<TrackEffects> replace)
    {
        ComboBox preset = new();
        foreach (string item in NativeRack.Presets) preset.Items.Add(item);
        preset.SelectionChanged += (_, _) => { if (preset.SelectedItem is string name) { replace(NativeRack.Preset(name)); Build(); } };
        detail.Children.Add(SoundDesignControls.Label("Original bus rack preset", 12));
        detail.Children.Add(preset);
        CheckBox enabled = new() { Content = "Original effects enabled", IsChecked = effects.Enabled };
        enabled.Click += (_, _) => effects.Enabled = enabled.IsChecked == true;
        detail.Children.Add(enabled);
        ComboBox module = new();
        foreach (RackModule item in NativeRack.Modules) module.Items.Add(item.Name);
        StackPanel controls = new();
        ModuleStage stage = new();
        void renderControls()
        {
            controls.Children.Clear();
            // Treats no selection (-1) as the first module.
            int index = Math.Max(0, module.SelectedIndex);
            RackModule selected = NativeRack.Modules[index];
            stage.Configure(index, effects, studio.CinematicMotionMode);
            // Bypass names a property on TrackEffects read by reflection; it must exist and hold a
            // bool, and its value is shown directly as "Module enabled".
            CheckBox mod = new() { Content = "Module enabled", IsChecked = (bool)typeof(TrackEffects).GetProperty(selected.Bypass)!.GetValue(effects)! };
            mod.Click += (_, _) => { typeof(TrackEffects).GetProperty(selected.Bypass)!.SetValue(effects, mod.IsChecked == true); stage.Configure(index, effects, studio.CinematicMotionMode); };
            controls.Children.Add(mod);
            foreach (RackControl c in selected.Controls) SoundDesignControls.Slider(controls, effects, c.Property, c.Label, c.Minimum, c.Maximum, () => stage.Configure(index, effects, studio.CinematicMotionMode), c.Unit);
            // The extra reverb checkbox is tied to position 4 in NativeRack.Modules, so reordering
            // the modules moves it.
            if (index == 4)
            {
                CheckBox enhanced = new() { Content = "Enhanced damped stereo space", IsChecked = effects.ReverbEnhanced };
                enhanced.Click += (_, _) => effects.ReverbEnhanced = enhanced.IsChecked == true;
                controls.Children.Add(enhanced);
            }
        }
        module.SelectionChanged += (_, _) => renderControls();
        StackPanel body = new();
        body.Children.Add(module);
        body.Children.Add(stage);
        body.Children.Add(controls);
        detail.Children.Add(SoundDesignControls.Advanced(body, "Advanced · individual bus effect controls"));
        // Set after the handler is attached so the first module's controls render immediately.
        module.SelectedIndex = 0;
    }

    /// <summary>
    /// Interprets the selected list index according to the mode, after stopping playback and
    /// clearing the panel.
    /// </summary>
    private void Build()
    {
        audition.StopPlayback();
        detail.Children.Clear();
        int index = selection.SelectedIndex; if (index < 0) return;
        if (mode.SelectedIndex == 0)
        {
            AudioTrack track = Result.Tracks[index];
            detail.Children.Add(SoundDesignControls.Label(track.Name, 22));
            StackPanel routing = new();
            // The routing panel is filled here and with the sends below, and only then added to
            // detail inside the advanced section.
            Pick("Output destination", new[] { new Choice("", "Master") }.Concat(Result.Buses.Select(b => new Choice(b.Id, b.Name))), track.OutputBus, v => track.OutputBus = v, routing);
            SoundDesignControls.Slider(detail, "Track level", 0, 2, track.Gain, v => { track.Gain = (float)v; audition.StopPlayback(); status.Text = "Level changed. Preview again to hear it."; });
            SoundDesignControls.Slider(detail, "Pan", -1, 1, track.Pan, v => { track.Pan = (float)v; audition.StopPlayback(); status.Text = "Pan changed. Preview again to hear it."; });
            Button rack = new() { Content = "Live effects for this lane · " + track.Plugins.Slots.Count + " slots" };
            // Rejects a chain with any enabled sidechain slot. Otherwise it gives every track
            // sharing this LaneKey its own Copy() of the settings, then rebuilds so the slot count
            // is current.
            rack.Click += (_, _) => { audition.StopPlayback(); LiveChainWindow chain = new(studio, track.Plugins, this); if (chain.ShowDialog() == true) { if (chain.Settings.Slots.Any(s => s.Enabled && s.Sidechain)) { status.Text = "Lane inserts use stereo input. Disable auxiliary sidechain for these slots."; return; } foreach (AudioTrack t in Result.Tracks.Where(t => t.LaneKey == track.LaneKey)) t.Plugins = chain.Settings.Copy(); Build(); } };
            detail.Children.Add(rack);
            foreach (MixBus bus in Result.Buses)
            {
                // existing is captured per bus; toggling the checkbox adds or removes the send and
                // rebuilds to show or hide its controls.
                BusSend? existing = track.Sends.FirstOrDefault(s => s.BusId == bus.Id);
                CheckBox enabled = new() { Content = "Send to " + bus.Name, IsChecked = existing != null };
                enabled.Click += (_, _) => { if (enabled.IsChecked == true && existing == null) { existing = new BusSend { BusId = bus.Id }; track.Sends.Add(existing); } else if (enabled.IsChecked != true && existing != null) { track.Sends.Remove(existing); existing = null; } Build(); };
                routing.Children.Add(enabled);
                if (existing != null)
                {
                    // Non-null local for the lambdas below, since existing can change when the
                    // checkbox is clicked.
                    BusSend current = existing;
                    SoundDesignControls.Slider(routing, "Send level", 0, 2, current.Gain, v => current.Gain = (float)v);
                    CheckBox pre = new() { Content = "Pre-fader send", IsChecked = current.PreFader };
                    pre.Click += (_, _) => current.PreFader = pre.IsChecked == true;
                    routing.Children.Add(pre);
                }
            }
            detail.Children.Add(SoundDesignControls.Advanced(routing, "Advanced · output routing & sends"));
        }
        else if (mode.SelectedIndex == 1)
        {
            MixBus bus = Result.Buses[index];
            TextBox name = new() { Text = bus.Name };
            // Renames live, but the selection list keeps the old name until Refresh runs.
            name.TextChanged += (_, _) => bus.Name = name.Text;
            detail.Children.Add(name);
            // Unlike the track sliders, changing bus level does not stop the preview or update
            // status.
            SoundDesignControls.Slider(detail, "Bus level", 0, 2, bus.Gain, v => bus.Gain = (float)v);
            Pick("Sidechain compressor key · selected lane drives Pulse dynamics", Lanes(), bus.SidechainLane, v => bus.SidechainLane = v);
            Rack(bus.Effects, v => bus.Effects = v);
        }
        else
        {
            detail.Children.Add(SoundDesignControls.Label("Master signal path", 23));
            Pick("Auxiliary key for sidechain-enabled VST3 effects", Lanes(), Result.MasterSidechainLane, v => Result.MasterSidechainLane = v);
            Button rack = new() { Content = "Edit live master VST3 chain · " + Result.MasterPlugins.Slots.Count + " slots" };
            // Stores chain.Settings directly and does no sidechain check, unlike the lane chain,
            // which rejects sidechain slots and copies settings per track.
            rack.Click += (_, _) => { LiveChainWindow chain = new(studio, Result.MasterPlugins, this); if (chain.ShowDialog() == true) { Result.MasterPlugins = chain.Settings; Build(); } };
            detail.Children.Add(rack);
            detail.Children.Add(SoundDesignControls.Label("Original master rack runs before external plugins. Plugin latency is compensated for playback/export; explicit tails are retained. A failed master plugin stops the render with an error instead of silently changing your mix.", 12));
            Rack(Result.MasterEffects, v => Result.MasterEffects = v);
        }
    }
}
