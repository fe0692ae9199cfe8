/*
 * Estimates inter-sample peaks of a stereo stream and tracks the largest magnitude seen. It
 * interpolates three points between each pair of samples using fixed 48-tap windowed-sinc kernels.
 */
namespace Valvalin;

public sealed class TruePeakMeter
{
    private const int Taps = 48;
    private static readonly double[][] phases = Build();
    private static double[][] Build()
    {
        // Each kernel is a sinc shifted by a quarter, half or three quarters of a sample, shaped
        // by a Blackman window and scaled to sum to one.
        var result = new double[3][]; for (int phase = 1; phase < 4; ++phase) { var kernel = new double[Taps]; double sum = 0; for (int i = 0; i < Taps; ++i) { double x = i - (Taps / 2) + phase / 4.0; double sinc = Math.Abs(x) < 1e-12 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x); double window = .42 - .5 * Math.Cos(2 * Math.PI * i / (Taps - 1)) + .08 * Math.Cos(4 * Math.PI * i / (Taps - 1)); kernel[i] = sinc * window; sum += kernel[i]; } for (int i = 0; i < Taps; ++i) kernel[i] /= sum; result[phase - 1] = kernel; } return result;
    }
    private readonly double[][] history = [new double[Taps * 2], new double[Taps * 2]]; private int at;
    public double Peak { get; private set; }
    public void Push(float left, float right)
    {
        Peak = Math.Max(Peak, Math.Max(Math.Abs(left), Math.Abs(right)));
        for (int c = 0; c < 2; ++c)
        {
            // Each sample is written twice, Taps apart, so the span from at + 1 always holds the
            // last 48 samples in order without wrapping.
            double value = c == 0 ? left : right; history[c][at] = history[c][at + Taps] = value; var w = history[c].AsSpan(at + 1, Taps);
            foreach (var phase in phases) { double sum = 0; for (int i = 0; i < Taps; ++i) sum += w[i] * phase[i]; Peak = Math.Max(Peak, Math.Abs(sum)); }
        }
        at = (at + 1) % Taps;
    }
    public double CompletedPeak()
    {
        // Pushing 48 zeros into a copy flushes the interpolation tail for the final samples
        // without changing this instance.
        var copy = new TruePeakMeter { at = at, Peak = Peak }; for (int c = 0; c < 2; ++c) Array.Copy(history[c], copy.history[c], history[c].Length); for (int i = 0; i < Taps; ++i) copy.Push(0, 0); return copy.Peak;
    }
}
