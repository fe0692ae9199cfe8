/*
 * Turns each buffer of 16-bit little-endian PCM into an InputHealth snapshot. CaptureAnalyzer
 * carries state across calls: the newest 4096 samples, a clipped-sample total, a silence run and
 * the last pitch. The window feeds pitch, spectrum and waveform.
 */
namespace Valvalin;

/// <summary>Level, clipping, silence, pitch and spectrum summary of the local input capture.</summary>
public sealed record InputHealth(double PeakDb, double RmsDb, double PitchHz, long ClippedSamples, double SilenceSeconds, float[] Spectrum)
{
    public float[] Waveform { get; init; } = [];
    public static InputHealth Empty => new(-120, -120, 0, 0, 0, new float[16]);
    /// <summary>
    /// Clipping outranks silence and quiet input; the analyzer never resets its clipped total, so
    /// every later snapshot from it reports clipping.
    /// </summary>
    public string Describe() => ClippedSamples > 0 ? $"CLIPPING · {ClippedSamples} samples flagged. Lower interface gain." : SilenceSeconds > 3 ? "Extended silence · recording continues safely" : RmsDb < -40 ? "Quiet input · check mic distance and hardware gain" : "Input active · originals stay local";
}

public sealed class CaptureAnalyzer
{
    private readonly float[] rolling = new float[4096];
    private int count;
    private int tick;
    private long clipped;
    private double silence;
    private double lastPitch;
    public InputHealth Analyze(byte[] pcm, int rate, bool detailed)
    {
        int frames = pcm.Length / 2; double sum = 0, peak = 0;
        float[] samples = new float[frames];
        for (int i = 0; i < frames; i++) { float value = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8) / 32768f; samples[i] = value; sum += value * value; peak = Math.Max(peak, Math.Abs(value)); if (Math.Abs(value) >= .999f) clipped++; }
        double rms = Math.Sqrt(sum / Math.Max(1, frames));
        // The threshold is −45 dBFS; each quiet buffer adds its duration and a louder one resets
        // the run.
        silence = rms < Math.Pow(10, -2.25) ? silence + frames / (double)rate : 0;
        int take = Math.Min(frames, rolling.Length); Array.Copy(rolling, take, rolling, 0, rolling.Length - take); Array.Copy(samples, frames - take, rolling, rolling.Length - take, take); count = Math.Min(rolling.Length, count + take);
        // Pitch is 0 when not detailed; otherwise it is re-detected every third full-window call
        // and reused in between.
        double pitch = detailed ? lastPitch : 0;
        float[] spectrum = new float[16];
        if (detailed && count == rolling.Length) {
            if (++tick % 3 == 0) pitch = lastPitch = MusicAnalysis.DetectPitch(rolling, rate, 0, rolling.Length).Hertz;
            for (int band = 0; band < spectrum.Length; band++) {
                // Bands rise 0.45 octave from 80 Hz, so band 15 is near 8.6 kHz; each is a
                // Goertzel filter over the newest 1024 samples under a Hann window.
                double freq = 80 * Math.Pow(2, band * 45d / 100), omega = 2 * Math.PI * freq / rate, c = 2 * Math.Cos(omega), a = 0, b = 0;
                for (int i = 0; i < 1024; i++) { double sample = rolling[^(1024 - i)] * (.5 - .5 * Math.Cos(2 * Math.PI * i / 1023d)) + c * a - b; b = a; a = sample; }
                double magnitude = Math.Sqrt(Math.Max(0, a * a + b * b - c * a * b)) / 512;
                // −75 dB maps to 0, −30 dB to 0.6, 0 dB to 1.
                spectrum[band] = (float)Math.Clamp((MusicAnalysis.Db(magnitude) + 75) / 75, 0, 1);
            }
        }
        float[] waveform = new float[256];
        // Each of the 256 points covers 16 samples and keeps the one of largest magnitude, sign
        // included.
        for (int i = 0; i < rolling.Length; i++) { int slot = i * waveform.Length / rolling.Length; if (Math.Abs(rolling[i]) > Math.Abs(waveform[slot])) waveform[slot] = rolling[i]; }
        return new(MusicAnalysis.Db(peak), MusicAnalysis.Db(rms), pitch, clipped, silence, spectrum) { Waveform = waveform };
    }
}
