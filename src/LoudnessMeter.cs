/*
 * Measures stereo loudness incrementally. Each frame is filtered per channel, and its summed power
 * feeds running 0.4 s and 3 s windows. Every 0.1 s a 0.4 s block mean is stored for gating. Report
 * applies the absolute and relative gates to those blocks and adds sample peak and true peak,
 * assuming 48,000 frames per second.
 */
using System.IO;

namespace Valvalin;

public sealed record LoudnessReport(double? IntegratedLufs, double? MaxMomentaryLufs, double? MaxShortTermLufs, double SamplePeakDb, double TruePeakDb, double Seconds);

public sealed class LoudnessMeter
{
    private sealed class Filter
    {
        private readonly double b0, b1, b2, a1, a2; private double z1, z2;
        public Filter(double b0, double b1, double b2, double a1, double a2) { this.b0 = b0; this.b1 = b1; this.b2 = b2; this.a1 = a1; this.a2 = a2; }
        /// <summary>
        /// A transposed direct-form II biquad; z1 and z2 carry state between samples.
        /// </summary>
        public double Push(double x) { double y = b0 * x + z1; z1 = b1 * x - a1 * y + z2; z2 = b2 * x - a2 * y; return y; }
    }
    private readonly Filter[] shelf = [new(1.53512485958697, -2.69169618940638, 1.19839281085285, -1.69065929318241, 0.73248077421585), new(1.53512485958697, -2.69169618940638, 1.19839281085285, -1.69065929318241, 0.73248077421585)];
    private readonly Filter[] high = [new(1.0, -2.0, 1.0, -1.99004745483398, 0.99007225036621), new(1.0, -2.0, 1.0, -1.99004745483398, 0.99007225036621)];
    /// <summary>
    /// A ring of per-frame power, where 144,000 frames is 3 s. It also serves the 0.4 s window by
    /// looking 19,200 frames back.
    /// </summary>
    private readonly double[] history = new double[4800 * 30];
    private readonly List<double> gates = []; private readonly TruePeakMeter truePeak = new();
    private long count; private int cursor; private double window, shortWindow, peak, momentary = double.NegativeInfinity, shortTerm = double.NegativeInfinity;
    /// <summary>
    /// Zero or negative power gives negative infinity, which Report turns into null.
    /// </summary>
    private static double Level(double power) { return power <= 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(power); }
    public void Push(ReadOnlySpan<float> stereo)
    {
        if (stereo.Length % 2 != 0) throw new ArgumentException("Use stereo samples.");
        for (int i = 0; i < stereo.Length; i += 2)
        {
            double power = 0;
            for (int c = 0; c < 2; ++c) { double x = stereo[i + c]; if (!double.IsFinite(x)) throw new InvalidDataException("Audio contains invalid samples."); peak = Math.Max(peak, Math.Abs(x)); double f = high[c].Push(shelf[c].Push(x)); power += f * f; }
            // shortWindow subtracts the frame being overwritten, which stays zero until the ring
            // has filled once. window subtracts the frame 19,200 back only after that many frames
            // have arrived.
            shortWindow += power - history[cursor]; int old = (cursor + history.Length - 19200) % history.Length; window += power - (count >= 19200 ? history[old] : 0); history[cursor] = power; cursor = (cursor + 1) % history.Length; ++count;
            // Blocks close at counts 19200, 24000, 28800 and so on. Math.Max(0, ...) keeps
            // rounding drift in the running sums from going negative.
            if (count >= 19200 && (count - 19200) % 4800 == 0) { double gate = Math.Max(0, window / 19200); gates.Add(gate); momentary = Math.Max(momentary, Level(gate)); if (count >= 144000) shortTerm = Math.Max(shortTerm, Level(Math.Max(0, shortWindow / 144000))); }
            truePeak.Push(stereo[i], stereo[i + 1]);
        }
    }
    public double[] History() => gates.Select(Level).ToArray();
    public LoudnessReport Report()
    {
        // Blocks below -70 are dropped. The rest set a relative gate 10 below the level of their
        // mean power, and the integrated value is the level of the mean of the blocks that pass
        // both gates.
        var absolute = gates.Where(p => Level(p) >= -70).ToArray(); double integrated = double.NegativeInfinity;
        if (absolute.Length > 0) { double relative = Level(absolute.Average()) - 10; var used = absolute.Where(p => Level(p) >= relative).ToArray(); if (used.Length > 0) integrated = Level(used.Average()); }
        // Seconds is frames divided by 48,000. The true peak comes from a flushed copy, so this
        // meter keeps its own state.
        return new LoudnessReport(double.IsFinite(integrated) ? integrated : null, double.IsFinite(momentary) ? momentary : null, double.IsFinite(shortTerm) ? shortTerm : null, MusicAnalysis.Db(peak), MusicAnalysis.Db(Math.Max(peak, truePeak.CompletedPeak())), count / 48000d);
    }
}
