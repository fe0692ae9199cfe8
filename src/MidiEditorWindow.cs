/*
 * Hosts a piano roll that edits its own copy of a MIDI pattern, along with controls for sound and
 * length. The instrument and length boxes are only written into the pattern by Read, so every
 * action that exports, opens another dialog or keeps the notes calls Read first. Changes made
 * through the roll, import, sound design and the beats box all call roll.Remember before they
 * apply, which lets Ctrl+Z and Ctrl+Y step back through them. A VST3 render is stored together
 * with a key, so it is only handed out while the pattern and tempo still match.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Valvalin;

public sealed class MidiEditorWindow : Window
{
    private readonly MidiRoll roll;
    private readonly ComboBox instrument;
    private readonly TextBox beats;
    private readonly TextBlock status;
    public MidiPattern Pattern { get { return roll.Pattern; } }
    public double Tempo { get; private set; }
    string pluginRender = "", pluginRenderFor = "";
    /// <summary>The VST3 instrument render, while the pattern and tempo are still those it was made from.</summary>
    public string RenderedPluginFile => pluginRenderFor == RenderKey() ? pluginRender : "";
    /// <summary>
    /// The key covers every serialized pattern field plus the tempo. Moving a note, changing the
    /// length or changing the tempo after a render therefore makes RenderedPluginFile empty.
    /// </summary>
    string RenderKey() => System.Text.Json.JsonSerializer.Serialize(roll.Pattern) + "@" + Tempo.ToString(CultureInfo.InvariantCulture);
    public MidiEditorWindow(MainWindow owner, MidiPattern? pattern, double bpm)
    {
        Tempo = bpm;
        // The roll edits a copy, so the caller's pattern changes only when it takes Pattern after
        // DialogResult is true.
        roll = new MidiRoll { Pattern = pattern is null ? new MidiPattern() : System.Text.Json.JsonSerializer.Deserialize<MidiPattern>(System.Text.Json.JsonSerializer.Serialize(pattern))!, Height = 430 };
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "KEYS / PIANO ROLL"; Width = 1100; Height = 800; MinWidth = 860; MinHeight = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new(24) };
        StackPanel top = new();
        top.Children.Add(SoundDesignControls.Label("VALVALIN / PIANO ROLL", 28));
        top.Children.Add(SoundDesignControls.Label("Click to add a note, drag to move, drag its end to resize, right-click to delete. Ctrl+Z / Ctrl+Y undo and redo.", 12));
        WrapPanel settings = new();
        instrument = new ComboBox { MinWidth = 170 };
        foreach (string s in new[] { "Glass Keys", "Aurora Pad", "Pulse Lead", "Sub Bass", "VALVALIN Drums", "VALVALIN Synth", "VALVALIN Sampler" }) instrument.Items.Add(s);
        instrument.SelectedItem = roll.Pattern.Instrument;
        beats = new TextBox { Text = roll.Pattern.Beats.ToString(CultureInfo.InvariantCulture), Width = 70 };
        // The length is parsed with the invariant culture; text that does not parse leaves the
        // pattern unchanged until it does.
        beats.TextChanged += (_, _) => { if (double.TryParse(beats.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double b) && b is > 0 and <= 1024) { roll.Remember(); roll.Pattern.Beats = b; roll.InvalidateVisual(); } };
        settings.Children.Add(SoundDesignControls.Label("SOUND", 12)); settings.Children.Add(instrument);
        settings.Children.Add(SoundDesignControls.Label("BEATS", 12)); settings.Children.Add(beats);
        top.Children.Add(settings);
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        StackPanel bottom = new();
        status = SoundDesignControls.Label($"{bpm:0.##} BPM · the clip renders with the chosen sound when kept.", 12);
        bottom.Children.Add(status);
        WrapPanel actions = new();
        // Each button runs its action inside a try block, so any exception, such as "Add a note
        // first.", shows up in the status line and leaves the window open.
        void Action(string name, Action run) { Button b = new() { Content = name }; b.Click += (_, _) => { try { run(); } catch (Exception x) { status.Text = x.Message; } }; actions.Children.Add(b); }
        Action("Import .mid", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "MIDI|*.mid;*.midi" };
            if (dialog.ShowDialog(this) != true) return;
            var (imported, tempo) = MidiStudio.Import(dialog.FileName);
            // The tempo from the file replaces the window's tempo, so both Export and the render
            // key use the imported tempo.
            roll.Remember(); roll.Pattern = imported; Tempo = tempo;
            instrument.SelectedItem = imported.Instrument; beats.Text = imported.Beats.ToString(CultureInfo.InvariantCulture);
            roll.InvalidateVisual(); status.Text = $"Imported {imported.Notes.Count} notes at {tempo:0.##} BPM.";
        });
        Action("Export .mid", () =>
        {
            Read();
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "MIDI|*.mid", FileName = "VALVALIN pattern.mid" };
            if (dialog.ShowDialog(this) != true) return;
            MidiStudio.Export(roll.Pattern, Tempo, dialog.FileName); status.Text = "Exported " + Path.GetFileName(dialog.FileName) + ".";
        });
        Action("Shape the sound", () =>
        {
            Read();
            // The first Read records the current choice. If it is not a shapeable instrument, the
            // switch to VALVALIN Synth is followed by a second Read, which creates the Synth
            // settings before the design window sees the pattern.
            if (roll.Pattern.Instrument is not ("VALVALIN Synth" or "VALVALIN Sampler")) instrument.SelectedItem = "VALVALIN Synth";
            Read();
            var design = new SoundDesignWindow(owner, roll.Pattern);
            if (design.ShowDialog() == true) { roll.Remember(); roll.Pattern = design.Pattern; instrument.SelectedItem = design.Pattern.Instrument; }
        });
        Action("Play with a VST3 instrument", () =>
        {
            Read();
            // SourceOut is the clip length in seconds. For example, 16 beats at 120 BPM gives 8 s.
            var track = new AudioTrack { Midi = roll.Pattern, SourceOut = roll.Pattern.Beats * 60 / Tempo };
            var plugin = new PluginStudioWindow(owner, owner.SessionMediaFolder, track, Tempo, true, roll.Pattern.VstModule, roll.Pattern.VstState,
                roll.Pattern.VstParameters.Select(p => new PluginParameter(p.Key, "", p.Value)));
            if (plugin.ShowDialog() != true) return;
            roll.Pattern.VstModule = plugin.ModulePath; roll.Pattern.VstState = plugin.StateBase64; roll.Pattern.VstParameters = plugin.ParameterValues;
            // The key is taken only after the plugin's module, state and parameters have been
            // stored in the pattern. Otherwise it would stop matching straight away.
            pluginRender = plugin.PreviewFile; pluginRenderFor = RenderKey(); status.Text = "The VST3 instrument render is kept with this clip.";
        });
        Action("Keep notes", () => { Read(); if (roll.Pattern.Notes.Count == 0) throw new InvalidOperationException("Add a note first."); DialogResult = true; });
        actions.Children.Add(new Button { Content = "Cancel", IsCancel = true });
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        root.Children.Add(roll);
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }

    private void Read()
    {
        // If nothing is selected, the instrument falls back to Glass Keys. Synth or Sampler
        // settings are created only when that instrument is chosen and none exist yet. Validate
        // runs last, so it checks what was just written.
        roll.Pattern.Instrument = instrument.SelectedItem?.ToString() ?? "Glass Keys";
        if (roll.Pattern.Instrument == "VALVALIN Synth") roll.Pattern.Synth ??= new();
        if (roll.Pattern.Instrument == "VALVALIN Sampler") roll.Pattern.Sampler ??= new();
        roll.Pattern.Validate();
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // While a text box has focus, Ctrl+Z and Ctrl+Y are left to the text box itself.
        if (Keyboard.FocusedElement is TextBox) return;
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Z or Key.Y)
        {
            roll.History(e.Key == Key.Y);
            // Undo and redo can change the length, so the box is rewritten to match the restored
            // pattern.
            beats.Text = roll.Pattern.Beats.ToString(CultureInfo.InvariantCulture);
            e.Handled = true;
        }
    }
}
