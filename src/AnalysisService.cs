/*
 * Measures a decoded clip and turns the results into a readable report. Analyze gets a mono mix
 * from the clip. It takes peak, RMS and clipping from the clip's own samples. It then runs tempo,
 * key, phrase and pitch estimation on the mono mix and packs every result into an AnalysisReport.
 * PitchTrack slides DetectPitch across the clip. All methods are static and keep no state between
 * calls.
 */
namespace Valvalin;

public sealed record AudioRegion(double Start, double End);

public sealed record AnalysisReport(
    double Bpm, double TempoConfidence, string Key, double KeyConfidence,
    double PeakDb, double RmsDb, int ClippedSamples,
    List<AudioRegion> Phrases, List<PitchPoint> Pitch)
{
    /// <summary>
    /// The phrase line hardcodes −45 dBFS and 60 ms to match the FindPhrases defaults that Analyze
    /// relies on, so changing those defaults leaves this text stale. Voiced frames are counted as
    /// those with Hertz above zero, because DetectPitch reports 0 Hz for silent or unpitched
    /// windows.
    /// </summary>
    public string Describe() => $"AUDIO MEASUREMENTS\nPeak {PeakDb:0.0} dBFS · RMS {RmsDb:0.0} dBFS\n{ClippedSamples} samples at/above clipping threshold\n\nTEMPO ESTIMATE\n{(Bpm > 0 ? $"{Bpm:0.0} BPM · confidence {TempoConfidence:P0}" : "No stable pulse detected")}\nHalf/double tempo is ambiguous. Confirm against the beat.\n\nKEY ESTIMATE\n{Key} · confidence {KeyConfidence:P0}\nAn estimate, not a guaranteed key. Change the scale before tuning.\n\nPHRASES\n{Phrases.Count} audible regions; gaps below −45 dBFS with 60 ms protection.\n\nPITCH\n{Pitch.Count(p => p.Hertz > 0)} voiced analysis frames. Use isolated monophonic vocals; polyphonic pitch is not supported.";
}

public static class MusicAnalysis
{
    /// <summary>
    /// Sharps only, with index 0 as C. NoteName and KeyEstimate both index this array by pitch
    /// class.
    /// </summary>
    public static readonly string[] Notes = ["C", "C♯", "D", "D♯", "E", "F", "F♯", "G", "G♯", "A", "A♯", "B"];
    /// <summary>
    /// The double modulo keeps the index non-negative for negative input. The octave is midi / 12 −
    /// 1, so 60 gives C4 and 69 gives A4.
    /// </summary>
    public static string NoteName(int midi) => Notes[(midi % 12 + 12) % 12] + (midi / 12 - 1);
    /// <summary>
    /// The floor of 1e-6 caps silence at −120 dB instead of returning negative infinity for zero.
    /// </summary>
    public static double Db(double value) => 20 * Math.Log10(Math.Max(1e-6, value));

    /// <summary>
    /// Returns 0 Hz with 0 confidence whenever no pitch is found. Otherwise it returns the
    /// frequency and 1 minus the dip depth as confidence. Seconds is the window start.
    /// </summary>
    public static PitchPoint DetectPitch(float[] mono, int rate, int start, int length)
    {
        // Decimates by an integer factor to roughly 16 kHz. For example, 48000 Hz gives down 3 and
        // analysisRate 16000, and an 80 ms window of 3840 samples becomes n 1280.
        int down = Math.Max(1, rate / 16000), analysisRate = rate / down, n = Math.Min(length, mono.Length - start) / down;
        // Lags cover roughly 1200 Hz down to 55 Hz. At 16000 Hz that is minLag 13 and maxLag 290,
        // which leaves 990 products per lag for n 1280.
        int minLag = Math.Max(2, analysisRate / 1200), maxLag = analysisRate / 55; int correlationCount = n - maxLag;
        // Rejects windows too short to compare every lag against the same number of samples.
        if (start < 0 || correlationCount < maxLag || n < 1) return new PitchPoint(Math.Max(0, start) / (double)rate, 0, 0);
        var window = new double[n]; double energy = 0, mean = 0;
        for (int i = 0; i < n; i++) mean += mono[start + i * down];
        mean /= n;
        for (int i = 0; i < n; i++) { window[i] = mono[start + i * down] - mean; energy += window[i] * window[i]; }
        // A mean power below 1e-6 after DC removal is treated as silence.
        if (energy / n < 1e-6) return new(start / (double)rate, 0, 0);
        // Each lag's squared difference is divided by the running mean of all smaller lags'
        // differences, and d[0] is fixed at 1. Dips below 1 therefore mark lags where the signal
        // repeats well.
        var d = new double[maxLag + 1]; d[0] = 1; double runningSum = 0;
        for (int lag = 1; lag <= maxLag; lag++)
        {
            double sum = 0; for (int i = 0; i < correlationCount; i++) { double delta = window[i] - window[i + lag]; sum += delta * delta; }
            runningSum += sum; d[lag] = runningSum > 0 ? sum * lag / runningSum : 1;
        }
        int tau = 0;
        // Takes the first lag under 0.16. The inner loop then walks downhill to that dip's local
        // minimum, so a slope entry point is not mistaken for the period.
        for (int lag = minLag; lag < maxLag; lag++) if (d[lag] < 0.16)
        {
            while (lag + 1 < maxLag && d[lag + 1] < d[lag]) lag++;
            tau = lag; break;
        }
        if (tau == 0) return new(start / (double)rate, 0, 0);
        double better = tau;
        // The tau < maxLag check keeps d[tau + 1] in range. A parabola through the three points
        // then refines tau to a fractional lag.
        if (tau > 1 && tau < maxLag)
        {
            double a = d[tau - 1], b = d[tau], c = d[tau + 1], denominator = a - 2 * b + c;
            if (Math.Abs(denominator) > 1e-12) better += .5 * (a - c) / denominator;
        }
        // For example, a refined lag of 100 at 16000 Hz gives 160 Hz.
        return new(start / (double)rate, analysisRate / better, Math.Clamp(1 - d[tau], 0, 1));
    }

    public static List<PitchPoint> PitchTrack(float[] mono, int rate)
    {
        // Uses 80 ms windows stepped every 20 ms. At 48000 Hz these are 3840 and 960 samples. A
        // clip shorter than one window yields an empty list.
        int window = (int)(rate * .08), hop = Math.Max(1, (int)(rate * .02));
        var points = new List<PitchPoint>();
        for (int start = 0; start + window <= mono.Length; start += hop)
        {
            var point = DetectPitch(mono, rate, start, window);
            // Replaces DetectPitch's start time with the window centre.
            points.Add(point with { Seconds = (start + window / 2.0) / rate });
        }
        return points;
    }

    public static List<AudioRegion> FindPhrases(float[] mono, int rate, double thresholdDb = -45, double minSilence = .3, double padding = .06)
    {
        // Works in 10 ms blocks. −45 dB becomes a linear RMS threshold of about 0.0056, and the
        // last block may be shorter.
        int window = Math.Max(1, rate / 100); double threshold = Math.Pow(10, thresholdDb / 20);
        var active = new List<(int Start, int End)>();
        for (int start = 0; start < mono.Length; start += window)
        {
            int end = Math.Min(window, mono.Length - start); double energy = 0;
            for (int i = 0; i < end; i++) energy += mono[start + i] * mono[start + i];
            if (Math.Sqrt(energy / end) >= threshold) active.Add((start, start + end));
        }
        // No block above the threshold means no phrases at all.
        var regions = new List<AudioRegion>(); if (active.Count == 0) return regions;
        int phraseStart = active[0].Start, phraseEnd = active[0].End;
        foreach (var item in active.Skip(1))
        {
            // A gap of minSilence or more between consecutive active blocks closes the current
            // phrase. Shorter gaps are bridged into one phrase.
            if ((item.Start - phraseEnd) / (double)rate >= minSilence)
            {
                // Padding widens each phrase on both sides, clamped to zero and the clip length.
                regions.Add(new(Math.Max(0, phraseStart / (double)rate - padding), Math.Min(mono.Length / (double)rate, phraseEnd / (double)rate + padding)));
                phraseStart = item.Start;
            }
            phraseEnd = item.End;
        }
        regions.Add(new(Math.Max(0, phraseStart / (double)rate - padding), Math.Min(mono.Length / (double)rate, phraseEnd / (double)rate + padding)));
        return regions;
    }

    public static (double Bpm, double Confidence) Tempo(float[] mono, int rate)
    {
        // Each frame is rate / 200 samples, so 200 frames per second. At most 36000 frames, which
        // is 180 s, are read, and fewer than 600, which is 3 s, gives no estimate.
        int hop = Math.Max(1, rate / 200), frames = Math.Min(mono.Length / hop, 36000);
        if (frames < 600) return (0, 0);
        var flux = new double[frames]; double prev = 0;
        for (int f = 0; f < frames; f++)
        {
            double e = 0; for (int i = 0; i < hop; i++) { double x = mono[f * hop + i]; e += x * x; }
            // Keeps only rises in frame RMS, so onsets dominate. The first frame compares against
            // zero.
            e = Math.Sqrt(e / hop); flux[f] = Math.Max(0, e - prev); prev = e;
        }
        double mean = flux.Average(); if (mean < 1e-6) return (0, 0);
        for (int i = 0; i < frames; i++) flux[i] -= mean;
        var scores = new List<(int Lag, double Score, double Weighted)>();
        // Lag L frames corresponds to 12000 / L BPM, so lags 60–200 span 200 down to 60 BPM.
        for (int lag = 60; lag <= 200; lag++)
        {
            double dot = 0, a = 0, b = 0;
            for (int i = lag; i < frames; i++) { dot += flux[i] * flux[i - lag]; a += flux[i] * flux[i]; b += flux[i - lag] * flux[i - lag]; }
            double raw = dot / Math.Sqrt(Math.Max(1e-20, a * b));
            // Normalised autocorrelation with a penalty of 0.025 per octave away from 120 BPM. For
            // example, lag 200 (60 BPM) loses 0.025 and lag 100 loses nothing.
            double bpm = 12000.0 / lag; scores.Add((lag, raw, raw - .025 * Math.Abs(Math.Log2(bpm / 120))));
        }
        var best = scores.MaxBy(z => z.Weighted);
        // The penalty only chooses the lag. The unpenalised score must exceed 0.12 and is reported
        // as confidence.
        return best.Score > .12 ? (12000.0 / best.Lag, Math.Clamp(best.Score, 0, 1)) : (0, 0);
    }

    public static (string Key, double Confidence) KeyEstimate(float[] mono, int rate)
    {
        // Decimates to roughly 11 kHz; 44100 and 48000 both use a factor of 4. The step spreads up
        // to 180 blocks of 2048 samples evenly across the clip.
        int down = Math.Max(1, rate / 11025), analysisRate = rate / down, size = 2048;
        int length = mono.Length / down;
        var chroma = new double[12]; int windows = 0;
        for (int start = 0; start + size < length && windows < 180; start += Math.Max(size, length / 180))
        {
            var block = new double[size]; double energy = 0;
            // A Hann window is applied before the single-bin filters.
            for (int i = 0; i < size; i++) { block[i] = mono[(start + i) * down] * (.5 - .5 * Math.Cos(2 * Math.PI * i / (size - 1))); energy += block[i] * block[i]; }
            // Quiet blocks are skipped and do not count toward the 180-block limit.
            if (energy < .001) continue; windows++;
            // Runs a Goertzel filter for MIDI 36–83 (C2 to B5). Each magnitude is scaled by
            // 1/√frequency and folded into its pitch class.
            for (int pitch = 36; pitch <= 83; pitch++)
            {
                double frequency = 440 * Math.Pow(2, (pitch - 69) / 12.0);
                double coeff = 2 * Math.Cos(2 * Math.PI * frequency / analysisRate), p1 = 0, p2 = 0;
                foreach (double v in block) { double p0 = v + coeff * p1 - p2; p2 = p1; p1 = p0; }
                double power = Math.Max(0, p1 * p1 + p2 * p2 - coeff * p1 * p2);
                chroma[pitch % 12] += Math.Sqrt(power) / Math.Sqrt(frequency);
            }
        }
        if (chroma.Sum() < .001) return ("Unknown", 0);
        double[] major = [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88];
        double[] minor = [6.33, 2.68, 3.52, 5.38, 2.6, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17];
        double mean = chroma.Average();
        var scores = new List<(string Name, double Score)>(24);
        for (int tonic = 0; tonic < 12; tonic++)
        {
            foreach (var quality in new[] { ("major", major), ("minor", minor) })
            {
                double profileMean = quality.Item2.Average(), dot = 0, left = 0, right = 0;
                // Rotating chroma by tonic aligns profile index i with pitch class tonic + i. The
                // result is a Pearson correlation for each of the 24 keys.
                for (int i = 0; i < 12; i++) { double x = chroma[(i + tonic) % 12] - mean, y = quality.Item2[i] - profileMean; dot += x * y; left += x * x; right += y * y; }
                scores.Add((Notes[tonic] + " " + quality.Item1, dot / Math.Sqrt(Math.Max(1e-20, left * right))));
            }
        }
        var ordered = scores.OrderByDescending(x => x.Score).ToArray();
        // Confidence is the margin over the runner-up times 4. For example, scores of 0.80 and
        // 0.70 give 0.4.
        return (ordered[0].Name, Math.Clamp((ordered[0].Score - ordered[1].Score) * 4, 0, 1));
    }

    public static AnalysisReport Analyze(ClipAudio audio)
    {
        var mono = audio.Mono(); double peak = 0, sum = 0; int clipped = 0;
        // Peak, RMS and the ±0.999 clipping count use every value in audio.Samples, not the mono
        // mix.
        foreach (float s in audio.Samples) { peak = Math.Max(peak, Math.Abs(s)); sum += s * s; if (Math.Abs(s) >= .999f) clipped++; }
        var (bpm, bpmConfidence) = Tempo(mono, audio.Rate);
        var (key, keyConfidence) = KeyEstimate(mono, audio.Rate);
        // Max(1, …) avoids dividing by zero, so an empty clip reports −120 dB.
        return new AnalysisReport(bpm, bpmConfidence, key, keyConfidence, Db(peak),
            Db(Math.Sqrt(sum / Math.Max(1, audio.Samples.Length))), clipped, FindPhrases(mono, audio.Rate), PitchTrack(mono, audio.Rate));
    }
}
