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

public sealed class StudioSettingsWindow : Window
{
    private readonly CheckBox rackOn;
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
    public StudioSettingsWindow(MainWindow owner, Session session, bool monitorOn, bool tuneOn, bool takeOn, bool loopOn, bool snapOn, PitchSettings? live, bool useAsio, string asioDriver, int inputChannel, bool rackOn, TrackEffects? rack, LivePluginSettings? plugins) => throw new NotImplementedException("StudioSettingsWindow's constructor is not written yet.");
    public bool UseAsio => asio.IsChecked == true;
    public string AsioDriver => drivers.SelectedItem?.ToString() ?? "";
    /// <summary>
    /// The text field is 1-based and the result is 0-based; text that doesn't parse gives -1.
    /// </summary>
    public int InputChannel => int.TryParse(channel.Text, out int n) ? n - 1 : -1;
    public bool Monitor => monitor.IsChecked == true;
    public bool Tune => tune.IsChecked == true;
    public bool RecordAsTake => take.IsChecked == true;
    public bool Loop => loop.IsChecked == true;
    public bool Snap => snap.IsChecked == true;
    /// <summary>
    /// These parse with the invariant culture, so the decimal separator is always '.'. Text that
    /// doesn't parse throws a FormatException.
    /// </summary>
    public double Offset => double.Parse(offset.Text, CultureInfo.InvariantCulture);
    public double LoopStart => double.Parse(start.Text, CultureInfo.InvariantCulture);
    public double LoopEnd => double.Parse(end.Text, CultureInfo.InvariantCulture);
    public PitchSettings LiveSettings => new(root.SelectedIndex, scale.SelectedItem?.ToString() ?? "Chromatic",
        strength.Value, retune.Value, 0, 0, false, 0, null, null);
    internal static float[] wu(string file, int seconds)
    {
        using var reader = new AudioFileReader(file);
        if (reader.WaveFormat.SampleRate != 48_000) throw new InvalidDataException("Use 48 kHz files for this calibration.");
        // Reads at most the requested number of seconds of interleaved floats; reader.Length is in
        // bytes, and each float takes 4 of them.
        var samples = new float[(int)Math.Min(reader.Length / 4, 48_000L * seconds * reader.WaveFormat.Channels)];
        // Read may return fewer samples than requested, so the loop continues until the buffer is
        // full or the reader returns 0.
        for (int offset = 0, count; offset < samples.Length && (count = reader.Read(samples, offset, samples.Length - offset)) > 0;) offset += count;
        return new ClipAudio(samples, 48_000, reader.WaveFormat.Channels).Mono();
    }
}

public sealed record AutomationPoint(double Seconds, double Value);

public static class Automation
{
    public static void Validate(List<AutomationPoint>? points, double min, double max)
    {
        if (points == null || points.Count > 10_000) throw new InvalidDataException("Invalid automation lane.");
        double previous = -1;
        foreach (AutomationPoint point in points)
        {
            // Times must rise strictly, so no two points share a time and the interpolation
            // divisor in ValueAt is never zero. The first point may sit at 0 because previous
            // starts at -1.
            if (!double.IsFinite(point.Seconds) || !double.IsFinite(point.Value) || point.Seconds < 0 ||
                point.Seconds <= previous || point.Value < min || point.Value > max)
                throw new InvalidDataException("Automation points must be in time order and within the control range.");
            previous = point.Seconds;
        }
    }
    public static double ValueAt(List<AutomationPoint> points, double seconds, double fallback)
    {
        if (points.Count == 0) return fallback;
        if (seconds <= points[0].Seconds) return points[0].Value;
        int low = 0, high = points.Count - 1;
        // Ends with low and high adjacent and points[low].Seconds <= seconds, which is the segment
        // to interpolate. This relies on the strictly increasing times enforced by Validate.
        while (high - low > 1)
        {
            int middle = (low + high) / 2; if (points[middle].Seconds <= seconds) low = middle; else high = middle;
        }
        // Checked after the search so a time past the last point holds the last value instead of
        // extrapolating.
        if (seconds >= points[^1].Seconds) return points[^1].Value;
        return points[low].Value + (points[high].Value - points[low].Value) * (seconds - points[low].Seconds) /
            (points[high].Seconds - points[low].Seconds);
    }
    /// <summary>
    /// Rebases a lane to start at zero and pins both ends with interpolated values, so a cut
    /// mid-ramp keeps its level. With points (0,0) and (10,1), slicing 2 to 6 yields (0,0.2) and
    /// (4,0.6).
    /// </summary>
    public static List<AutomationPoint> Slice(List<AutomationPoint> points, double start, double end, double fallback) =>
        points.Count == 0 ? new() : new[] { new AutomationPoint(0, ValueAt(points, start, fallback)) }
            .Concat(points.Where(p => p.Seconds > start && p.Seconds < end).Select(p => new AutomationPoint(p.Seconds - start, p.Value)))
            .Append(new AutomationPoint(end - start, ValueAt(points, end, fallback))).ToList();
}

public sealed record CompRegion(int Take, double Start, double End);

public static class TakeComping
{
    public static List<AudioTrack> Build(IReadOnlyList<AudioTrack> takes, IReadOnlyList<CompRegion> regions)
    {
        if (regions.Count == 0 || regions.Count > 256) throw new InvalidOperationException("Choose 1–256 comp regions.");
        // Every comp clip shares one new lane id, so the whole result forms a single lane separate
        // from the source takes.
        var sequence = new List<AudioTrack>(); double previousEnd = -1; string lane = Guid.NewGuid().ToString("N");
        foreach (CompRegion region in regions)
        {
            // Regions must be sorted by start. A region may begin exactly where the previous one
            // ended, but it may not overlap it.
            if (region.Take < 0 || region.Take >= takes.Count || !double.IsFinite(region.Start) ||
                !double.IsFinite(region.End) || region.Start < previousEnd || region.End <= region.Start)
                throw new InvalidOperationException("Comp regions must be in order and cannot overlap.");
            AudioTrack source = takes[region.Take];
            if (region.Start < source.Position || region.End > source.Position + source.Duration)
                throw new InvalidOperationException("Comp region exceeds that take.");
            var edit = ClipEdits.Copy(source); edit.Id = Guid.NewGuid().ToString("N"); edit.LaneId = lane;
            edit.TakeGroup = ""; edit.TakeActive = true; edit.Name = "Comp · " + source.Name;
            // Maps timeline time to source time: with SourceIn 2.0, Position 10.0 and Start 12.5,
            // playback begins 4.5 s into the source file.
            edit.SourceIn = source.SourceIn + region.Start - source.Position;
            edit.SourceOut = source.SourceIn + region.End - source.Position;
            edit.Position = region.Start; edit.FadeSeconds = 0.008;
            // Automation is stored relative to the clip's start, so the region bounds are shifted
            // by the clip Position before slicing; the clip's static gain is the fallback when the
            // lane is empty.
            edit.GainAutomation = Automation.Slice(source.GainAutomation, region.Start - source.Position,
                region.End - source.Position, source.Gain);
            edit.PanAutomation = Automation.Slice(source.PanAutomation, region.Start - source.Position,
                region.End - source.Position, source.Pan);
            sequence.Add(edit); previousEnd = region.End;
        }
        return sequence;
    }
}
