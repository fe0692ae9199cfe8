/*
 * Builds a dialog that connects one MIDI input to a live MidiAudition played through WaveOutEvent.
 * The same incoming messages also go to a MidiCapture. Times come from a stopwatch that Record
 * restarts, so the captured timestamps are seconds since recording began. Stop, or the 100 ms
 * timer reaching its time limit, turns the capture into Pattern. Keep closes the dialog with
 * DialogResult true, but only when that pattern has notes.
 */
using NAudio.Midi;
using NAudio.Wave;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Valvalin;

public sealed class MidiCaptureWindow : Window
{
    public MidiPattern? Pattern { get; private set; }
    private readonly MidiCapture capture;
    private readonly MidiAudition synth = new();
    private NAudio.Midi.MidiIn? input;
    private WaveOutEvent? output;
    private readonly Stopwatch clock = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// This flag is true between Record and the end of the capture. It makes endCapture run only
    /// once per take.
    /// </summary>
    private bool armed;

    public MidiCaptureWindow(MainWindow owner, double bpm)
    {
        capture = new(bpm);
        // WPF refuses an Owner that has not been shown yet, so the owner is only set once it is
        // loaded. The merged resources give this window the studio's styles.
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
            // Any earlier device and output are disposed before reopening. MIDI callbacks arrive
            // off the UI thread, which is why error text goes through the Dispatcher. A note-on
            // with velocity 0 skips the first case and is treated as a note-off. Controller 64 is
            // the sustain pedal, and values of 64 and up count as down. NAudio channels start at
            // 1, so the capture receives channels starting at 0.
            try { if (devices.SelectedIndex < 0) throw new InvalidOperationException("Choose a MIDI input first."); input?.Dispose(); output?.Dispose(); input = new(devices.SelectedIndex); input.MessageReceived += (_, e) => { double t = clock.Elapsed.TotalSeconds; switch (e.MidiEvent) { case NoteOnEvent on when on.Velocity > 0: capture.Input(t, on.Channel - 1, on.NoteNumber, on.Velocity, true); synth.NoteOn(on.NoteNumber, on.Velocity); break; case NoteEvent off when off.CommandCode == MidiCommandCode.NoteOff || (off is NoteOnEvent && off.Velocity == 0): capture.Input(t, off.Channel - 1, off.NoteNumber, 0, false); synth.NoteOff(off.NoteNumber); break; case ControlChangeEvent cc when cc.Controller == (NAudio.Midi.MidiController)64: capture.Pedal(t, cc.Channel - 1, cc.ControllerValue >= 64); synth.Pedal(cc.ControllerValue >= 64); break; } }; input.ErrorReceived += (_, _) => Dispatcher.InvokeAsync(() => status.Text = "MIDI input reported an error. Stop and reconnect the controller."); output = new() { DesiredLatency = 60, NumberOfBuffers = 3 }; output.Init(synth); output.Play(); input.Start(); devices.IsEnabled = connect.IsEnabled = false; record.IsEnabled = true; status.Text = "Connected. Play to audition, then Record MIDI to capture your performance."; }
            catch (Exception x) { input?.Dispose(); input = null; output?.Dispose(); output = null; status.Text = x.Message; }
        };
        // The sound choice is locked during the take, so the whole capture uses one instrument.
        record.Click += (_, _) => { capture.Begin(); Pattern = null; keep.IsEnabled = false; clock.Restart(); armed = true; record.IsEnabled = instrument.IsEnabled = false; };
        // The instrument name passed here is the one that was set when Record was pressed.
        Action endCapture = () => { if (!armed) return; Pattern = capture.Stop(clock.Elapsed.TotalSeconds, synth.Instrument); armed = false; clock.Stop(); synth.Silence(); instrument.IsEnabled = record.IsEnabled = true; keep.IsEnabled = Pattern.Notes.Count > 0; status.Text = $"Recorded {Pattern.Notes.Count} notes. Edit recorded notes to adjust timing, instrument or sound."; };
        stop.Click += (_, _) => { endCapture(); synth.Silence(); };
        keep.Click += (_, _) => { if (Pattern?.Notes.Count > 0) DialogResult = true; };
        // The limit is the smaller of 590 s and 61200/bpm seconds. At 120 BPM that is 510 s, and
        // the 590 s cap applies below about 103.7 BPM.
        timer.Tick += (_, _) => { if (armed) { status.Text = $"● CAPTURING MIDI · {clock.Elapsed:mm\\:ss} · play notes, then Stop"; if (clock.Elapsed.TotalSeconds >= Math.Min(590, 61200 / bpm)) endCapture(); } };
        timer.Start();
        foreach (Button b in new[] { connect, record, stop, keep }) actions.Children.Add(b);
        root.Children.Add(actions);
        // Stop is wrapped because the input may already be closed or broken. Disposal still
        // follows either way.
        Closed += (_, _) => { timer.Stop(); try { input?.Stop(); } catch { } input?.Dispose(); output?.Dispose(); synth.Silence(); };
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}
