/*
 * Draws one of three charts of measured audio: momentary loudness against a target line, take
 * scores as bars, or before/after waveform peak traces. Loudness, Scores and Waveform each replace
 * the shared first/second arrays, the mode and the label, then call InvalidateVisual so OnRender
 * redraws from that state. Peaks reduces a clip to at most 400 absolute-peak points, which
 * Waveform can plot. OnRender always draws the frame, grid and label first, then branches on mode.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Valvalin;

public sealed class ProductionVisual : FrameworkElement
{
    /// <summary>
    /// first holds the main series and second the overlay; only Waveform fills second, and the
    /// other modes clear it.
    /// </summary>
    private float[] first = [], second = [];
    private string mode = "", label = "ANALYZE OR PREVIEW TO VIEW MEASURED AUDIO";
    private double target = -14;
    public ProductionVisual() { Height = 190; Margin = new Thickness(0, 8, 0, 14); ClipToBounds = true; }
    public void SetTarget(double value) { target = value; InvalidateVisual(); }
    /// <summary>
    /// Non-finite values, such as negative infinity for silence, become -70, and every value is
    /// clamped to -70..0 so the trace stays inside the plot.
    /// </summary>
    public void Loudness(double[] values, double targetLufs) { mode = "loudness"; label = "MEASURED MOMENTARY LOUDNESS / 400 MS WINDOWS"; first = values.Select(v => (float)Math.Clamp(double.IsFinite(v) ? v : -70, -70, 0)).ToArray(); second = []; target = targetLufs; InvalidateVisual(); }
    /// <summary>
    /// The target is left unchanged here; scores are plotted as bars on a 0..100 scale.
    /// </summary>
    public void Scores(IEnumerable<TakeAssessment> values) { mode = "scores"; label = "MEASURED TECHNICAL TAKE SCORES / LISTEN BEFORE CHOOSING"; first = values.Select(v => (float)v.Score).ToArray(); second = []; InvalidateVisual(); }
    public void Waveform(float[] before, float[] after) { mode = "waveform"; label = "ACTUAL WAVEFORM PEAKS / CYAN BEFORE / VIOLET PREVIEW"; first = before; second = after; InvalidateVisual(); }
    public static float[] Peaks(ClipAudio audio)
    {
        // points is between 1 and 400, so a clip with no frames gives one zero point and the loop
        // never runs.
        var points = Math.Min(400, Math.Max(1, audio.Frames)); var result = new float[points];
        for (int frame = 0; frame < audio.Frames; frame++)
        {
            // Each frame maps proportionally to a bucket, and the long cast keeps frame*points
            // from overflowing; with 1000 frames and 400 points, frame 999 gives 399600/1000 =
            // 399. Each bucket keeps the largest absolute sample over all interleaved channels.
            int point = (int)((long)frame * points / audio.Frames);
            for (int ch = 0; ch < audio.Channels; ch++) result[point] = Math.Max(result[point], Math.Abs(audio.Samples[frame * audio.Channels + ch]));
        }
        return result;
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc); double w = ActualWidth, h = ActualHeight;
        void Text(string value, double x, double y, Brush brush)
            => dc.DrawText(new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
        void Trace(float[] data, Brush color)
        {
            if (data.Length == 0) return; var geometry = new StreamGeometry(); using var c = geometry.Open();
            for (int i = 0; i < data.Length; i++)
            {
                // Points are spread evenly between 14-pixel margins; Max(1, ...) avoids a division
                // by zero when there is a single point.
                var x = 14 + (w - 28) * i / Math.Max(1, data.Length - 1);
                // In loudness mode, -70 maps to y = h-20 and 0 maps to y = 30. Otherwise peaks
                // rise from 55% of the height, and a peak of 1 climbs 36% of the height.
                var y = mode == "loudness" ? 30 + (h - 50) * (1f - (data[i] + 70) / 70) : h * .55 - data[i] * (h * .36);
                if (i == 0) c.BeginFigure(new Point(x, y), false, false); else c.LineTo(new Point(x, y), true, false);
            }
            c.Close(); dc.DrawGeometry(null, new Pen(color, 1.7), geometry);
        }
        // Below 20 pixels in either direction the margins leave no room to plot, so nothing is
        // drawn.
        if (w < 20 || h < 20) return; var cyan = new SolidColorBrush(Color.FromRgb(100, 240, 220)); var violet = new SolidColorBrush(Color.FromRgb(178, 148, 255));
        dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(11, 22, 35), Color.FromRgb(25, 20, 44), 0), new Pen(new SolidColorBrush(Color.FromRgb(45, 63, 85)), 1), new Rect(0, 0, w, h), 9, 9);
        // Four grid lines split the band from y=25 to h-15 into fifths.
        Text(label, 14, 12, cyan); for (int i = 1; i < 5; i++) dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(30, 112, 204, 221)), 1), new Point(14, 25 + i * (h - 40) / 5), new Point(w - 14, 25 + i * (h - 40) / 5));
        if (first.Length == 0) { Text("Your signal. Your decisions.", 18, h * .5, violet); return; }
        if (mode == "scores")
        {
            // Each score gets an equal slot of the width, and its bar fills 72% of the slot. The
            // score is divided by 100 and clamped to 0..1 to set the bar height.
            double width = (w - 40) / Math.Max(1, first.Length);
            for (int i = 0; i < first.Length; i++) { var y = Math.Clamp(first[i] / 100f, 0, 1) * (h - 60); dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromArgb(180, 99, 240, 218), Color.FromArgb(80, 171, 133, 255), 90), null, new Rect(20 + i * width, h - 20 - y, Math.Max(1, width * .72), y), 2, 2); }
            return;
        }
        // The target line uses the same mapping as the loudness trace; with h=190 and -14 LUFS, y
        // = 30 + 140*(1 - 56/70) = 58.
        if (mode == "loudness") { var y = 30 + (h - 50) * (1 - Math.Clamp((target + 70) / 70, 0, 1)); dc.DrawLine(new Pen(violet, 1) { DashStyle = DashStyles.Dash }, new Point(14, y), new Point(w - 14, y)); Text($"Target {target:0.0} LUFS", w - 125, y - 14, violet); }
        Trace(first, cyan); Trace(second, violet);
    }
}
