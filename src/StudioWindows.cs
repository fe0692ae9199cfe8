/*
 * Builds a modal setup dialog for recording, ASIO, monitoring, live pitch tuning and loop
 * settings, and exposes the chosen values through properties that the caller reads back from the
 * controls after the dialog returns true. The dialog also exports a fixed noise burst and
 * estimates round-trip latency from a 48 kHz loopback recording of that burst. Automation checks,
 * interpolates and slices time-ordered point lists. TakeComping turns ordered regions over several
 * takes into new clips on one fresh lane, and reuses that slicing so each piece keeps its gain and
 * pan curves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;

namespace Valvalin;

/// <summary>
/// Constructor arguments only seed the controls. Most public properties read the controls live, so
/// they reflect the user's edits rather than the values passed in.
/// </summary>
public sealed class StudioSettingsWindow : Window
{
    private readonly CheckBox rackOn;
    /// <summary>
    /// Replaced only when the rack editor is confirmed, and passed through NativeRack.Copy when
    /// read as LiveRack.
    /// </summary>
    private TrackEffects rackSettings;
    public LivePluginSettings MonitorPlugins { get; private set; }
    public bool MonitorRack => rackOn.IsChecked == true;
    public TrackEffects LiveRack => NativeRack.Copy(rackSettings);
    private readonly CheckBox asio;
    private readonly ComboBox drivers;
    private readonly TextBox channel;
    private readonly CheckBox monitor;
    private readonly CheckBox tune;
    private readonly CheckBox take;
    private readonly CheckBox loop;
    private readonly CheckBox snap;
    private readonly TextBox offset;
    private readonly TextBox start;
    private readonly TextBox end;
    private readonly ComboBox root;
    private readonly ComboBox scale;
    private readonly Slider strength;
    private readonly Slider retune;
    public StudioSettingsWindow(MainWindow owner, Session session, bool monitorOn, bool tuneOn, bool takeOn, bool loopOn, bool snapOn, PitchSettings? live, bool useAsio, string asioDriver, int inputChannel, bool monitorRack, TrackEffects? rack, LivePluginSettings? plugins)
    {
        // A missing pitch setting uses a new PitchSettings, and a missing rack falls back to the
        // "Clean vocal" preset.
        live ??= new PitchSettings(); rackSettings = NativeRack.Copy(rack ?? NativeRack.Preset("Clean vocal")); MonitorPlugins = (plugins ?? new()).Copy();
        // WPF throws if Owner is set to a window that has never been shown, so an owner that is
        // not loaded is skipped.
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "SETUP / RECORDING & MONITORING"; Width = 900; Height = 820; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(SoundDesignControls.Label("VALVALIN / STUDIO SETUP", 28));
        // Both helpers append to the panel as they are called, so the order of the calls below
        // sets the on-screen order.
        CheckBox Box(string text, bool value) { var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 6, 0, 6) }; panel.Children.Add(box); return box; }
        TextBox Field(string label, string value) { panel.Children.Add(SoundDesignControls.Label(label, 12)); var box = new TextBox { Text = value, Width = 160, HorizontalAlignment = HorizontalAlignment.Left }; panel.Children.Add(box); return box; }
        panel.Children.Add(SoundDesignControls.Label("RECORDING", 16));
        take = Box("Record as a new take on the selected lane", takeOn);
        // Written with the invariant culture so that the invariant-culture parse in Offset reads
        // it back the same way.
        offset = Field("Recording latency offset (ms, −2000 to 2000)", session.RecordingOffsetMs.ToString(CultureInfo.InvariantCulture));
        // The fixed seed makes the burst identical every time, so a file exported in one session
        // still matches the reference used to measure it later. 4800 samples at 48 kHz is 0.1 s of
        // noise in the range −0.6 to 0.6.
        var noise = new Random(731); var burst = Enumerable.Range(0, 4800).Select(_ => (float)(noise.NextDouble() * 1.2 - .6)).ToArray();
        var calibration = new WrapPanel();
        var result = SoundDesignControls.Label("Play the burst from the start while recording it back through a cable, then measure that recording.", 11);
        var export = new Button { Content = "Save calibration burst…" };
        // Saves the burst as a mono 48 kHz WAV. Any failure is shown in the result label instead
        // of escaping the handler.
        export.Click += (_, _) => { try { var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "WAV|*.wav", FileName = "VALVALIN calibration burst.wav" }; if (dialog.ShowDialog(this) == true) new ClipAudio(burst, 48000, 1).Write(dialog.FileName); } catch (Exception exception) { result.Text = exception.Message; } };
        var measure = new Button { Content = "Measure from loopback recording…" };
        // The capture is read at 48 kHz for up to five seconds; the lag of the best match becomes
        // the offset.
        measure.Click += (_, _) => { try { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "WAV|*.wav" }; if (dialog.ShowDialog(this) != true) return; double ms = LatencyCalibration.Estimate(burst, ReadCapture(dialog.FileName, 5), 48000, 48000); offset.Text = ms.ToString("0.###", CultureInfo.InvariantCulture); result.Text = $"Measured {ms:0.0} ms of round-trip latency."; } catch (Exception exception) { result.Text = exception.Message; } };
        calibration.Children.Add(export); calibration.Children.Add(measure); panel.Children.Add(calibration); panel.Children.Add(result);
        asio = Box("Use an ASIO driver for recording and playback", useAsio);
        drivers = new ComboBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        // If driver enumeration fails, the list stays empty and the rest of the dialog still
        // opens.
        try { foreach (string name in NAudio.Wave.AsioOut.GetDriverNames()) drivers.Items.Add(name); } catch (Exception) { }
        // A saved driver that is no longer installed is added anyway, so opening and keeping the
        // dialog does not silently change it.
        if (asioDriver != "" && !drivers.Items.Contains(asioDriver)) drivers.Items.Add(asioDriver);
        // With no saved driver, the first installed one is preselected. With none installed, there
        // is no selection and AsioDriver reads "".
        drivers.SelectedItem = asioDriver == "" && drivers.Items.Count > 0 ? drivers.Items[0] : asioDriver;
        panel.Children.Add(drivers);
        // Shown 1-based, while InputChannel subtracts one, so an entry of 1 becomes channel 0.
        channel = Field("ASIO input channel", (inputChannel + 1).ToString(CultureInfo.InvariantCulture));
        panel.Children.Add(SoundDesignControls.Label("MONITORING", 16));
        monitor = Box("Hear the input while recording", monitorOn);
        rackOn = Box("Monitor through the original rack", monitorRack);
        var rackButton = new Button { Content = "Edit monitor rack…", HorizontalAlignment = HorizontalAlignment.Left };
        // The rack is edited through a temporary track named Monitor. Cancelling the editor leaves
        // rackSettings unchanged.
        rackButton.Click += (_, _) => { var clip = new AudioTrack { Name = "Monitor", Effects = rackSettings }; var editor = new NativeRackWindow(owner, session, clip); if (editor.ShowDialog() == true) rackSettings = editor.Effects; };
        panel.Children.Add(rackButton);
        var chainButton = new Button { Content = "Edit monitor VST3 chain…", HorizontalAlignment = HorizontalAlignment.Left };
        // MonitorPlugins changes only when the chain window returns true.
        chainButton.Click += (_, _) => { var chain = new LiveChainWindow(owner, MonitorPlugins, this); if (chain.ShowDialog() == true) MonitorPlugins = chain.Settings.Copy(); };
        panel.Children.Add(chainButton);
        tune = Box("Tune the monitored voice", tuneOn);
        var tuning = new WrapPanel();
        panel.Children.Add(tuning);
        // If live.Scale is not one of the three names, scale has no selection and LiveSettings
        // falls back to "Chromatic".
        root = new ComboBox { Width = 80 }; foreach (string note in MusicAnalysis.Notes) root.Items.Add(note); root.SelectedIndex = live.Root;
        scale = new ComboBox { Width = 120 }; foreach (string name in new[] { "Chromatic", "Major", "Minor" }) scale.Items.Add(name); scale.SelectedItem = live.Scale;
        tuning.Children.Add(SoundDesignControls.Label("KEY", 12)); tuning.Children.Add(root); tuning.Children.Add(scale);
        // The slider ranges bound strength to 0–1 and retune time to 0–500 ms, because a WPF
        // Slider coerces Value into its range.
        strength = new Slider { Minimum = 0, Maximum = 1, Value = live.Strength, Width = 200 };
        retune = new Slider { Minimum = 0, Maximum = 500, Value = live.RetuneMs, Width = 200 };
        tuning.Children.Add(SoundDesignControls.Label("STRENGTH", 12)); tuning.Children.Add(strength);
        tuning.Children.Add(SoundDesignControls.Label("RETUNE MS", 12)); tuning.Children.Add(retune);
        panel.Children.Add(SoundDesignControls.Label("TIMELINE", 16));
        snap = Box("Snap edits to the beat grid", snapOn);
        loop = Box("Loop playback between the loop points", loopOn);
        start = Field("Loop start (s)", session.LoopStart.ToString(CultureInfo.InvariantCulture));
        end = Field("Loop end (s)", session.LoopEnd.ToString(CultureInfo.InvariantCulture));
        var status = SoundDesignControls.Label("", 12); panel.Children.Add(status);
        var actions = new WrapPanel();
        // Confirms the dialog only after checks pass: offset finite and within ±2000 ms, loop
        // start finite and at least zero, loop end after start, and, with ASIO on, a driver name
        // and a channel from 0 to 127. For example, a loop from 4 to 4 is rejected. Pitch settings
        // are then checked by the engine.
        var keep = StudioDialog.Button("Keep settings", true);
        // The getters parse the text fields, so a bad number stops here with its message.
        keep.Click += (_, _) => { try { if (!double.IsFinite(Offset) || Math.Abs(Offset) > 2000 || !double.IsFinite(LoopStart) || LoopStart < 0 || LoopEnd <= LoopStart) throw new FormatException("Check the offset and loop times."); if (UseAsio && (AsioDriver == "" || InputChannel is < 0 or > 127)) throw new FormatException("Choose an ASIO driver and an input channel from 1 to 128."); ValvalinPitchEngine.ValidateSettings(LiveSettings); DialogResult = true; } catch (Exception exception) { status.Text = exception.Message; } };
        actions.Children.Add(keep); actions.Children.Add(StudioDialog.Button("Cancel", false, result: false));
        panel.Children.Add(actions);
        StudioChrome.Apply(this, new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, owner.CinematicMotionMode);
    }
    public bool UseAsio => asio.IsChecked == true;
    public string AsioDriver => drivers.SelectedItem?.ToString() ?? "";
    /// <summary>
    /// Unparsable text gives −1, which the keep check rejects when ASIO is on.
    /// </summary>
    public int InputChannel => int.TryParse(channel.Text, out int n) ? n - 1 : -1;
    public bool Monitor => monitor.IsChecked == true;
    public bool Tune => tune.IsChecked == true;
    public bool RecordAsTake => take.IsChecked == true;
    public bool Loop => loop.IsChecked == true;
    public bool Snap => snap.IsChecked == true;
    /// <summary>
    /// These throw FormatException on bad text, so they are only dependable after the keep button
    /// has accepted the dialog.
    /// </summary>
    public double Offset => double.Parse(offset.Text, CultureInfo.InvariantCulture);
    public double LoopStart => double.Parse(start.Text, CultureInfo.InvariantCulture);
    public double LoopEnd => double.Parse(end.Text, CultureInfo.InvariantCulture);
    public PitchSettings LiveSettings => new(root.SelectedIndex, scale.SelectedItem?.ToString() ?? "Chromatic",
        strength.Value, retune.Value, 0, 0, false, 0, null, null);
    /// <summary>
    /// Reads at most the given number of seconds of a 48 kHz file as floats and mixes the result
    /// down to mono. Any other sample rate is refused.
    /// </summary>
    internal static float[] ReadCapture(string file, int seconds)
    {
        using var reader = new AudioFileReader(file);
        if (reader.WaveFormat.SampleRate != 48_000) throw new InvalidDataException("Use 48 kHz files for this calibration.");
        // AudioFileReader reports Length in bytes of 32-bit float samples, so dividing by 4 counts
        // interleaved samples. A stereo file read for 5 s is capped at 480,000 floats.
        var samples = new float[(int)Math.Min(reader.Length / 4, 48_000L * seconds * reader.WaveFormat.Channels)];
        // Read may return fewer samples than requested, so it loops until the buffer is full or
        // the reader returns 0.
        for (int offset = 0, count; offset < samples.Length && (count = reader.Read(samples, offset, samples.Length - offset)) > 0;) offset += count;
        return new ClipAudio(samples, 48_000, reader.WaveFormat.Channels).Mono();
    }
}

public sealed record AutomationPoint(double Seconds, double Value);

public static class Automation
{
    /// <summary>
    /// Rejects a null list, or one with more than 10,000 points. Times must be finite, non-negative
    /// and strictly increasing, so duplicates fail, and values must lie within min and max.
    /// Starting previous at −1 allows a first point at 0.
    /// </summary>
    public static void Validate(List<AutomationPoint>? points, double min, double max)
    {
        if (points == null || points.Count > 10_000) throw new InvalidDataException("Invalid automation lane.");
        double previous = -1;
        foreach (AutomationPoint point in points)
        {
            if (!double.IsFinite(point.Seconds) || !double.IsFinite(point.Value) || point.Seconds < 0 ||
                point.Seconds <= previous || point.Value < min || point.Value > max)
                throw new InvalidDataException("Automation points must be in time order and within the control range.");
            previous = point.Seconds;
        }
    }
    /// <summary>
    /// Holds the first value before the first point and the last value after the last point, and
    /// interpolates linearly in between. The binary search keeps points[low].Seconds ≤ seconds &lt;
    /// points[high].Seconds. With points (0,0) and (2,1), time 0.5 gives 0.25. Strictly increasing
    /// times from Validate keep the divisor non-zero. fallback is used only for an empty list.
    /// </summary>
    public static double ValueAt(List<AutomationPoint> points, double seconds, double fallback)
    {
        if (points.Count == 0) return fallback;
        if (seconds <= points[0].Seconds) return points[0].Value;
        int low = 0, high = points.Count - 1;
        while (high - low > 1)
        {
            int middle = (low + high) / 2; if (points[middle].Seconds <= seconds) low = middle; else high = middle;
        }
        // A single point falls through the search with low equal to high and returns here.
        if (seconds >= points[^1].Seconds) return points[^1].Value;
        return points[low].Value + (points[high].Value - points[low].Value) * (seconds - points[low].Seconds) /
            (points[high].Seconds - points[low].Seconds);
    }
    /// <summary>
    /// Returns the window from start to end shifted to begin at 0, with interpolated values at both
    /// ends. Points exactly at start or end are left out so their times do not duplicate the end
    /// points. With (0,0) and (4,1), slicing 1 to 3 gives (0,0.25) and (2,0.75). An empty lane
    /// stays empty.
    /// </summary>
    public static List<AutomationPoint> Slice(List<AutomationPoint> points, double start, double end, double fallback) =>
        points.Count == 0 ? new() : new[] { new AutomationPoint(0, ValueAt(points, start, fallback)) }
            .Concat(points.Where(p => p.Seconds > start && p.Seconds < end).Select(p => new AutomationPoint(p.Seconds - start, p.Value)))
            .Append(new AutomationPoint(end - start, ValueAt(points, end, fallback))).ToList();
}

/// <summary>
/// Take is an index into the takes list, and Start and End are timeline seconds.
/// </summary>
public sealed record CompRegion(int Take, double Start, double End);

public static class TakeComping
{
    /// <summary>
    /// Needs 1–256 regions in time order. A region may start exactly where the previous one ends,
    /// but may not overlap it, and each must lie within its take's span on the timeline.
    /// </summary>
    public static List<AudioTrack> Build(IReadOnlyList<AudioTrack> takes, IReadOnlyList<CompRegion> regions)
    {
        if (regions.Count == 0 || regions.Count > 256) throw new InvalidOperationException("Choose 1–256 comp regions.");
        // Every comp piece shares one newly generated lane id.
        var sequence = new List<AudioTrack>(); double previousEnd = -1; string lane = Guid.NewGuid().ToString("N");
        foreach (CompRegion region in regions)
        {
            if (region.Take < 0 || region.Take >= takes.Count || !double.IsFinite(region.Start) ||
                !double.IsFinite(region.End) || region.Start < previousEnd || region.End <= region.Start)
                throw new InvalidOperationException("Comp regions must be in order and cannot overlap.");
            AudioTrack source = takes[region.Take];
            if (region.Start < source.Position || region.End > source.Position + source.Duration)
                throw new InvalidOperationException("Comp region exceeds that take.");
            // Each piece is a copy with a new id, detached from any take group and marked active.
            var edit = ClipEdits.Copy(source); edit.Id = Guid.NewGuid().ToString("N"); edit.LaneId = lane;
            edit.TakeGroup = ""; edit.TakeActive = true; edit.Name = "Comp · " + source.Name;
            // Maps timeline time into source time. A take at Position 10 with SourceIn 2 and the
            // region 12–13 gives SourceIn 4, SourceOut 5 and Position 12.
            edit.SourceIn = source.SourceIn + region.Start - source.Position;
            edit.SourceOut = source.SourceIn + region.End - source.Position;
            edit.Position = region.Start; edit.FadeSeconds = 0.008;
            // Region bounds become offsets from the take's Position before slicing, so the sliced
            // curves start at 0 at the new clip's start.
            edit.GainAutomation = Automation.Slice(source.GainAutomation, region.Start - source.Position,
                region.End - source.Position, source.Gain);
            edit.PanAutomation = Automation.Slice(source.PanAutomation, region.Start - source.Position,
                region.End - source.Position, source.Pan);
            sequence.Add(edit); previousEnd = region.End;
        }
        return sequence;
    }
}
