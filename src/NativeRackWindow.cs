/*
 * Each action here is asynchronous and reports failures in the status line. Build throws away all
 * controls and recreates them from the current Effects. It is called again whenever Effects is
 * replaced as a whole, by a preset choice or a loaded preset file. Controls for the selected
 * module read and write TrackEffects properties by name, and each change to them stops any running
 * preview. Preview plays a copy of the clip on its own, through a private AudioEngine that is
 * disposed when the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

/// <summary>
/// The built-in rack of one clip: presets, the eight modules with their controls, user presets and
/// a preview of the clip through the rack. The studio takes Effects after DialogResult is true.
/// </summary>
public sealed class NativeRackWindow : Window
{
    readonly MainWindow studio;
    readonly Session session;
    readonly AudioTrack track;
    readonly AudioEngine audition = new();
    readonly StackPanel detail = new();
    readonly TextBlock status = SoundDesignControls.Label("Choose a preset, then refine a module. Preview plays this clip through the rack.", 12);
    public TrackEffects Effects { get; private set; }

    public NativeRackWindow(MainWindow owner, Session session, AudioTrack track)
    {
        studio = owner; this.session = session; this.track = track;
        // The rack is edited as a copy; the clip changes only when the studio takes Effects.
        Effects = NativeRack.Copy(track.Effects);
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "RACK / " + track.Name.ToUpperInvariant(); Width = 1100; Height = 820; MinWidth = 860; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(24) };
        var top = new StackPanel();
        top.Children.Add(SoundDesignControls.Label("VALVALIN / ORIGINAL RACK", 28));
        top.Children.Add(SoundDesignControls.Label(track.Name + " · the source audio is never changed; the rack plays on top of it.", 12));
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var bottom = new StackPanel(); bottom.Children.Add(status);
        var actions = new WrapPanel();
        // Exceptions from an awaited action are shown in the status line instead of escaping the
        // click handler.
        void Action(string name, Func<Task> run) { var b = new Button { Content = name }; b.Click += async (_, _) => { try { await run(); } catch (Exception exception) { status.Text = exception.Message; } }; actions.Children.Add(b); }
        Action("▶ Preview clip", Preview);
        Action("■ Stop", () => { audition.StopPlayback(); return Task.CompletedTask; });
        Action("Save preset…", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "VALVALIN rack preset|*.sonorapreset", FileName = "My sound.sonorapreset" };
            if (dialog.ShowDialog(this) == true) { RackPresets.Save(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName), Effects); status.Text = "Preset saved."; }
            return Task.CompletedTask;
        });
        Action("Load preset…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "VALVALIN rack preset|*.sonorapreset" };
            if (dialog.ShowDialog(this) == true) { var preset = RackPresets.Load(dialog.FileName); Effects = preset.Effects; Build(); status.Text = "Loaded " + preset.Name + "."; }
            return Task.CompletedTask;
        });
        // If either check throws, the message is shown and the dialog stays open with the rack
        // unchanged.
        Action("Keep rack", () => { Effects.Validate(); Effects.ValidateRack(); DialogResult = true; return Task.CompletedTask; });
        actions.Children.Add(StudioDialog.Button("Cancel", false, result: false));
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        root.Children.Add(new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Build();
        Closed += (_, _) => audition.Dispose();
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }

    async Task Preview()
    {
        // Playing the clip alone needs these changes: start at zero, neither muted nor soloed,
        // active take, no output bus and no sends. That way nothing else in the session affects
        // what is heard.
        var clip = ClipEdits.Copy(track); clip.Effects = NativeRack.Copy(Effects); clip.Position = 0; clip.Mute = clip.Solo = false; clip.TakeActive = true; clip.OutputBus = ""; clip.Sends = [];
        // The one-track session borrows only the tempo of the real session.
        await audition.PlayAsync(new Session { Bpm = session.Bpm, Tracks = [clip] }, 0, -1);
    }

    /// <summary>The same preset, switch, module and control layout that the mix desk gives buses.</summary>
    void Build()
    {
        // Playback stops first because the controls that shaped it are about to be replaced.
        audition.StopPlayback();
        detail.Children.Clear();
        var preset = new ComboBox();
        foreach (string item in NativeRack.Presets) preset.Items.Add(item);
        // Choosing a preset replaces Effects and rebuilds everything. The new preset box starts
        // with nothing selected, so the rebuild does not trigger itself again.
        preset.SelectionChanged += (_, _) => { if (preset.SelectedItem is string name) { Effects = NativeRack.Preset(name); Build(); } };
        detail.Children.Add(SoundDesignControls.Label("Original rack preset", 12));
        detail.Children.Add(preset);
        var enabled = new CheckBox { Content = "Original effects enabled", IsChecked = Effects.Enabled };
        enabled.Click += (_, _) => Effects.Enabled = enabled.IsChecked == true;
        detail.Children.Add(enabled);
        var module = new ComboBox();
        foreach (RackModule item in NativeRack.Modules) module.Items.Add(item.Name);
        var controls = new StackPanel();
        var stage = new ModuleStage();
        module.SelectionChanged += (_, _) =>
        {
            controls.Children.Clear();
            // An index of -1, meaning no selection, falls back to the first module.
            int index = Math.Max(0, module.SelectedIndex);
            RackModule selected = NativeRack.Modules[index];
            stage.Configure(index, Effects, studio.CinematicMotionMode);
            controls.Children.Add(SoundDesignControls.Label(selected.Description, 12));
            // The checkbox shows the boolean TrackEffects property named by selected.Bypass
            // directly, and writes it back on click.
            var on = new CheckBox { Content = "Module enabled", IsChecked = (bool)typeof(TrackEffects).GetProperty(selected.Bypass)!.GetValue(Effects)! };
            on.Click += (_, _) => { typeof(TrackEffects).GetProperty(selected.Bypass)!.SetValue(Effects, on.IsChecked == true); stage.Configure(index, Effects, studio.CinematicMotionMode); };
            controls.Children.Add(on);
            foreach (RackControl c in selected.Controls) SoundDesignControls.Slider(controls, Effects, c.Property, c.Label, c.Minimum, c.Maximum, () => { audition.StopPlayback(); stage.Configure(index, Effects, studio.CinematicMotionMode); }, c.Unit);
            // The module at index 4 also gets the ReverbEnhanced switch.
            if (index == 4)
            {
                var enhanced = new CheckBox { Content = "Enhanced damped stereo space", IsChecked = Effects.ReverbEnhanced };
                enhanced.Click += (_, _) => Effects.ReverbEnhanced = enhanced.IsChecked == true;
                controls.Children.Add(enhanced);
            }
        };
        detail.Children.Add(module);
        detail.Children.Add(stage);
        detail.Children.Add(controls);
        // Setting the index last fires the handler above. That fills the stage and controls for
        // the first module once they are already in the panel.
        module.SelectedIndex = 0;
    }
}
