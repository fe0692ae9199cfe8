using NAudio.Midi;
using NAudio.Wave;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace Valvalin;

public sealed class MidiAudition : ISampleProvider
{
    private readonly List<Voice> voices = [];
    public string Instrument { get; set; } = "Glass Keys";
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private bool pedal;
    /// <summary>
    /// Keeps at most 32 voices by dropping the oldest, so a held chord plus new notes cannot grow
    /// the mix without limit. Drum voices render a one-second hit up front, and Read then plays
    /// that buffer back.
    /// </summary>
    public void NoteOn(int note, int velocity) { lock (voices) { if (voices.Count >= 32) voices.RemoveAt(0); Voice v = new() { Note = note, Velocity = velocity }; if (Instrument == "VALVALIN Drums") { v.Drum = new float[48000]; BeatStudio.AddHit(v.Drum, 0, 48000, note, velocity, note * 7919, 0, 1); } voices.Add(v); } }
    /// <summary>
    /// With the pedal down a released key is only marked Held. Its release is deferred until
    /// Pedal(false), which keeps the sound going as a sustain pedal would.
    /// </summary>
    public void NoteOff(int note) { lock (voices) foreach (Voice v in voices.Where(v => v.Note == note && v.Released < 0)) if (pedal) v.Held = true; else v.Released = v.Frame; }
    /// <summary>
    /// Lifting the pedal releases every held voice at its current frame, so they fade from that
    /// point rather than from the time the key went up.
    /// </summary>
    public void Pedal(bool down) { lock (voices) { pedal = down; if (!down) foreach (Voice v in voices.Where(v => v.Held && v.Released < 0)) { v.Released = v.Frame; v.Held = false; } } }
    public void Silence() { lock (voices) { voices.Clear(); pedal = false; } }
    /// <summary>
    /// Mixes every live voice into one mono sample per pair of slots and writes it to both stereo
    /// channels, so count is treated as interleaved left/right floats. Each voice advances one
    /// frame per pair. At A4 (note 69) f is 440 Hz, and one octave up doubles it. The sum is
    /// clamped to ±0.95 so a chord of loud voices cannot clip past full scale. Voices are pruned
    /// after ten minutes, after 6000 frames of release, or when a drum buffer is used up.
    /// </summary>
    public int Read(float[] buffer, int offset, int count) { Array.Clear(buffer, offset, count); lock (voices) for (int i = 0; i < count; i += 2) { double sum = 0; foreach (Voice v in voices) { double t = v.Frame / 48000d, f = 440 * Math.Pow(2, (v.Note - 69) / 12.0), w = 2 * Math.PI * f * t, env = Math.Min(1, t / (Instrument == "Aurora Pad" ? .08 : .008)); if (v.Released >= 0) env *= Math.Max(0, 1 - (v.Frame - v.Released) / (48000d * (Instrument == "Aurora Pad" ? .12 : .025))); double source = v.Drum != null ? (v.Frame < v.Drum.Length ? v.Drum[(int)v.Frame] : 0) : Instrument switch { "Sub Bass" => Math.Sin(w) * .85 + Math.Sin(w * 2) * .15, "Aurora Pad" => Math.Sin(w) * .55 + Math.Sin(w * 1.002) * .25 + Math.Sin(w * 2) * .2, "Pulse Lead" => Math.Sin(w) * .75 + (f * 3 < 48000 * .45 ? Math.Sin(w * 3) * .2 : 0), _ => Math.Sin(w) * Math.Exp(-t*2)+(f*2<48000*.45?Math.Sin(w*2)*.2*Math.Exp(-t*5):0) }; sum += source * env * (v.Drum != null ? 1 : v.Velocity / 127.0 * .18); v.Frame++; } float o = (float)Math.Clamp(sum, -.95, .95); buffer[offset + i] = o; if (i + 1 < count) buffer[offset + i + 1] = o; voices.RemoveAll(v => v.Frame > 48000L * 600 || (v.Released >= 0 && v.Frame - v.Released > 6000) || (v.Drum != null && v.Frame >= v.Drum.Length)); } return count; }
    private sealed class Voice
    {
        public int Note, Velocity; public bool Held; public long Frame, Released = -1; public float[]? Drum;
    }
}

public sealed class MidiCaptureWindow : Window
{
    public MidiPattern? Pattern { get; private set; }
    private readonly MidiCapture capture;
    private readonly MidiAudition synth = new();
    private NAudio.Midi.MidiIn? input;
    private WaveOutEvent? output;
    private readonly Stopwatch clock = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private bool armed;

    public MidiCaptureWindow(MainWindow owner, double bpm)
    {
        capture = new(bpm);
        // Owner can only be set once the owner window has been shown, so it is skipped for an
        // owner that is not yet loaded.
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "KEYS / PLAY YOUR NEXT IDEA"; Width = 820; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel root = new() { Margin = new(32) };
        root.Children.Add(SoundDesignControls.Label("PLAY IT. KEEP THE MOMENT.", 30));
        root.Children.Add(SoundDesignControls.Label("Choose a USB MIDI keyboard or pad controller and an original sound. Connect enables MIDI input and sound audition; Record captures notes and sustain pedal. Stop, then open the take in the piano roll. No microphone is opened.", 13));
        ComboBox devices = new(); for (int i = 0; i < NAudio.Midi.MidiIn.NumberOfDevices; i++) devices.Items.Add(NAudio.Midi.MidiIn.DeviceInfo(i).ProductName); if (devices.Items.Count > 0) devices.SelectedIndex = 0; root.Children.Add(devices);
        ComboBox instrument = new() { Margin = new(0,12,0,12) }; foreach (string s in new[] { "Glass Keys", "Sub Bass", "Aurora Pad", "Pulse Lead", "VALVALIN Drums" }) instrument.Items.Add(s); instrument.SelectedIndex = 0; instrument.SelectionChanged += (_, _) => { synth.Silence(); synth.Instrument = instrument.SelectedItem.ToString()!; }; root.Children.Add(instrument);
        TextBlock status = SoundDesignControls.Label(devices.Items.Count == 0 ? "No MIDI input found. Connect your controller, close this window and open it again." : $"{bpm:0.##} BPM · monitoring uses your default Windows output. Hardware latency varies.", 12); root.Children.Add(status);
        WrapPanel actions = new();
        Button connect = new() { Content = "Connect controller" }, record = new() { Content = "● Record MIDI", IsEnabled = false }, stop = new() { Content = "■ Stop" }, keep = new() { Content = "Edit recorded notes", IsEnabled = false };
        connect.Click += (_, _) => {
            // NAudio reports channels 1-16 while the capture stores 0-15, hence the minus one. A
            // Note On with velocity 0 is treated as Note Off, as many controllers send it that
            // way. Controller 64 is the sustain pedal, and values of 64 and above count as down.
            // The handler runs on the MIDI thread, so status updates go through the Dispatcher.
            try { if (devices.SelectedIndex < 0) throw new InvalidOperationException("Choose a MIDI input first."); input?.Dispose(); output?.Dispose(); input = new(devices.SelectedIndex); input.MessageReceived += (_, e) => { double t = clock.Elapsed.TotalSeconds; switch (e.MidiEvent) { case NoteOnEvent on when on.Velocity > 0: capture.Input(t, on.Channel - 1, on.NoteNumber, on.Velocity, true); synth.NoteOn(on.NoteNumber, on.Velocity); break; case NoteEvent off when off.CommandCode == MidiCommandCode.NoteOff || (off is NoteOnEvent && off.Velocity == 0): capture.Input(t, off.Channel - 1, off.NoteNumber, 0, false); synth.NoteOff(off.NoteNumber); break; case ControlChangeEvent cc when cc.Controller == (NAudio.Midi.MidiController)64: capture.Pedal(t, cc.Channel - 1, cc.ControllerValue >= 64); synth.Pedal(cc.ControllerValue >= 64); break; } }; input.ErrorReceived += (_, _) => Dispatcher.InvokeAsync(() => status.Text = "MIDI input reported an error. Stop and reconnect the controller."); output = new() { DesiredLatency = 60, NumberOfBuffers = 3 }; output.Init(synth); output.Play(); input.Start(); devices.IsEnabled = connect.IsEnabled = false; record.IsEnabled = true; status.Text = "Connected. Play to audition, then Record MIDI to capture your performance."; }
            catch (Exception x) { input?.Dispose(); input = null; output?.Dispose(); output = null; status.Text = x.Message; }
        };
        record.Click += (_, _) => { capture.Begin(); Pattern = null; keep.IsEnabled = false; clock.Restart(); armed = true; record.IsEnabled = instrument.IsEnabled = false; };
        // Ends the take at the clock's current time. The armed flag makes this safe to call from
        // both Stop and the timer. Edit stays disabled when no notes were captured, so an empty
        // pattern is never handed on.
        Action endCapture = () => { if (!armed) return; Pattern = capture.Stop(clock.Elapsed.TotalSeconds, synth.Instrument); armed = false; clock.Stop(); synth.Silence(); instrument.IsEnabled = record.IsEnabled = true; keep.IsEnabled = Pattern.Notes.Count > 0; status.Text = $"Recorded {Pattern.Notes.Count} notes. Edit recorded notes to adjust timing, instrument or sound."; };
        stop.Click += (_, _) => { endCapture(); synth.Silence(); };
        keep.Click += (_, _) => { if (Pattern?.Notes.Count > 0) DialogResult = true; };
        // Auto-stops at 590 seconds or 61200/bpm seconds, whichever comes first. At 120 BPM that
        // is 510 s, which is 1020 beats.
        timer.Tick += (_, _) => { if (armed) { status.Text = $"● CAPTURING MIDI · {clock.Elapsed:mm\\:ss} · play notes, then Stop"; if (clock.Elapsed.TotalSeconds >= Math.Min(590, 61200 / bpm)) endCapture(); } };
        timer.Start();
        foreach (Button b in new[] { connect, record, stop, keep }) actions.Children.Add(b);
        root.Children.Add(actions);
        // Stopping input can throw if the device has already gone. It is ignored so that disposal
        // and silencing still run.
        Closed += (_, _) => { timer.Stop(); try { input?.Stop(); } catch { } input?.Dispose(); output?.Dispose(); synth.Silence(); };
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}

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
        void Action(string name, Action run) { Button b = new() { Content = name }; b.Click += (_, _) => { try { run(); } catch (Exception x) { status.Text = x.Message; } }; actions.Children.Add(b); }
        Action("Import .mid", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "MIDI|*.mid;*.midi" };
            if (dialog.ShowDialog(this) != true) return;
            var (imported, tempo) = MidiStudio.Import(dialog.FileName);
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
            if (roll.Pattern.Instrument is not ("VALVALIN Synth" or "VALVALIN Sampler")) instrument.SelectedItem = "VALVALIN Synth";
            Read();
            var design = new SoundDesignWindow(owner, roll.Pattern);
            if (design.ShowDialog() == true) { roll.Remember(); roll.Pattern = design.Pattern; instrument.SelectedItem = design.Pattern.Instrument; }
        });
        Action("Play with a VST3 instrument", () =>
        {
            Read();
            var track = new AudioTrack { Midi = roll.Pattern, SourceOut = roll.Pattern.Beats * 60 / Tempo };
            var plugin = new PluginStudioWindow(owner, owner.SessionMediaFolder, track, Tempo, true, roll.Pattern.VstModule, roll.Pattern.VstState,
                roll.Pattern.VstParameters.Select(p => new PluginParameter(p.Key, "", p.Value)));
            if (plugin.ShowDialog() != true) return;
            roll.Pattern.VstModule = plugin.ModulePath; roll.Pattern.VstState = plugin.StateBase64; roll.Pattern.VstParameters = plugin.ParameterValues;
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
        roll.Pattern.Instrument = instrument.SelectedItem?.ToString() ?? "Glass Keys";
        // Synth and sampler settings are created only when their instrument is chosen, and they
        // are kept if they already exist.
        if (roll.Pattern.Instrument == "VALVALIN Synth") roll.Pattern.Synth ??= new();
        if (roll.Pattern.Instrument == "VALVALIN Sampler") roll.Pattern.Sampler ??= new();
        roll.Pattern.Validate();
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Leaves Ctrl+Z and Ctrl+Y to a focused text box's own undo.
        if (Keyboard.FocusedElement is TextBox) return;
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Z or Key.Y)
        {
            roll.History(e.Key == Key.Y);
            // Undo or redo can change the beat count, so the box is refreshed to match. The
            // invariant culture keeps the decimal separator the same in every locale.
            beats.Text = roll.Pattern.Beats.ToString(CultureInfo.InvariantCulture);
            e.Handled = true;
        }
    }
}
