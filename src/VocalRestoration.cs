/*
 * Cleans a vocal clip and aligns one clip to another by timing. Process first repairs
 * single-sample clicks in a copy of the samples. It then builds a per-channel noise power spectrum
 * from either the quietest blocks or a user interval. Last, it runs a windowed overlap-add
 * spectral gate over that copy, also damping frames that look like breaths. Align correlates 10 ms
 * RMS envelopes over a limited lag range and shifts the target by the best lag. RestorationOptions
 * holds the cleanup settings and checks them before any processing starts.
 */
namespace Valvalin;

using System.Linq;
using System.Numerics;
using System.Threading;

public static class VocalRestoration
{
    /// <summary>
    /// Size is the FFT frame length and Hop the step between frames, so each sample is covered by
    /// four overlapping frames.
    /// </summary>
    private const int Size = 2048, Hop = 512;

    public static RestorationResult Process(ClipAudio audio, RestorationOptions options,
        CancellationToken cancellation = default)
    {
        options.Validate(audio.Seconds);
        // Non-finite samples are rejected up front, because one NaN would spread through every FFT
        // frame that covers it.
        if (audio.Samples.Any(x => !float.IsFinite(x))) throw new System.IO.InvalidDataException("Invalid vocal samples.");
        // Click repair and all later analysis work on this copy, so the caller's samples stay
        // unchanged.
        var output = (float[])audio.Samples.Clone();
        int clicks = 0;
        if (options.RemoveClicks)
            for (int ch = 0; ch < audio.Channels; ch++)
                for (int i = 1; i < audio.Frames - 1; i++)
                {
                    int x = i * audio.Channels + ch;
                    float v0 = output[x - audio.Channels], v2 = output[x + audio.Channels], v1 = output[x];
                    // A click is a sample far from the midpoint of two nearly equal neighbours.
                    // For example, neighbours .10 and .11 and a sample of .60 give a deviation of
                    // .495 > .12 and .60 > 4·.11+.05 = .49, so it becomes .105. The left neighbour
                    // may already be a repaired value, and the first and last frames are never
                    // tested.
                    if (Math.Abs(v0 - v2) < .025 && Math.Abs(v1 - (v0 + v2) * .5) > .12 && Math.Abs(v1) > 4 * Math.Max(Math.Abs(v0), Math.Abs(v2)) + .05)
                    { output[x] = (v0 + v2) * .5f; clicks++; }
                }
        var window = Enumerable.Range(0, Size).Select(i => .5 - .5 * Math.Cos(Math.Tau * i / (Size - 1))).ToArray();
        var energies = new List<(int Start, double Value)>();
        // Energies are mean squares over non-overlapping blocks; a trailing partial block is
        // skipped, so a clip under 2048 frames yields none.
        for (int s = 0; s + Size <= audio.Frames; s += Size)
        {
            double e = 0;
            for (int i = 0; i < Size; i++)
                for (int ch = 0; ch < audio.Channels; ch++)
                {
                    var v = output[(s + i) * audio.Channels + ch];
                    e += v * v;
                }
            energies.Add((s, e / (Size * audio.Channels)));
        }
        // In automatic mode the quietest tenth of blocks is used, clamped to 1–24 starts (100
        // blocks give 10). In interval mode starts step by Size from ProfileStart, capped at 32;
        // one second at 48000 Hz gives 23.
        var profileFrames = options.ProfileStart < 0
            ? energies.OrderBy(f => f.Value).Take(Math.Clamp(energies.Count / 10, 1, 24)).Select(f => f.Start).ToArray()
            : Enumerable.Range(0, Math.Max(1, (int)((options.ProfileEnd - options.ProfileStart) * audio.Rate / Size)))
                .Select(i => (int)(options.ProfileStart * audio.Rate) + i * Size).Take(32).ToArray();
        // Automatic mode over an empty energy list selects nothing, so the profile falls back to
        // the frame at 0.
        if (profileFrames.Length == 0) profileFrames = [0];
        var result = new float[output.Length]; var overlap = new double[audio.Frames];
        var spectrum = new Complex[Size];
        var noise = new double[audio.Channels][];
        for (int ch = 0; ch < audio.Channels; ch++)
        {
            noise[ch] = new double[Size];
            foreach (int start in profileFrames)
            {
                for (int i = 0; i < Size; i++) spectrum[i] = start + i < audio.Frames ? output[(start + i) * audio.Channels + ch] * window[i] : 0;
                SpectralTransform.Fft(spectrum, false);
                // Each bin of noise[ch] ends as the average power of that bin across the profile
                // frames, and frames running past the clip end are zero-padded.
                for (int i = 0; i < Size; i++) noise[ch][i] += spectrum[i].Magnitude * spectrum[i].Magnitude / profileFrames.Length;
            }
        }
        int breaths = 0;
        // maxEnergy is the RMS of the loudest block, or 0 when no full block exists.
        double maxEnergy = energies.Count > 0 ? Math.Sqrt(energies.Max(f => f.Value)) : 0;
        // Starting two hops before zero gives the opening samples the same four-frame coverage as
        // the rest; out-of-range positions read as zero.
        for (int start = -Hop * 2; start < audio.Frames; start += Hop)
        {
            cancellation.ThrowIfCancellationRequested();
            // The squared window is summed because each frame is windowed both before the FFT and
            // again before overlap-add.
            for (int i = 0; i < Size; i++) { int x = start + i; if (x >= 0 && x < audio.Frames) overlap[x] += window[i] * window[i]; }
            // breathScale is reset per frame position and is only set on channel 0, which runs
            // first, so every channel of that frame gets the same damping.
            double breathScale = 1;
            for (int ch = 0; ch < audio.Channels; ch++)
            {
                double frameEnergy = 0;
                for (int i = 0; i < Size; i++)
                {
                    int x = start + i; double value = x >= 0 && x < audio.Frames ? output[x * audio.Channels + ch] : 0;
                    spectrum[i] = value * window[i]; frameEnergy += value * value;
                }
                SpectralTransform.Fft(spectrum, false);
                double sum = 0, high = 0, log = 0;
                // DC and the top bin are skipped. high sums bins above 3500 Hz, which at 48000 Hz
                // (23.4 Hz per bin) means bins from 150 up.
                for (int i = 1; i < Size / 2; i++)
                {
                    double power = spectrum[i].Magnitude * spectrum[i].Magnitude; sum += power;
                    log += Math.Log(Math.Max(1e-18, power)); if (i * (double)audio.Rate / Size > 3500) high += power;
                }
                // Flatness is the geometric over the arithmetic mean of bin power: near 1 for
                // noise-like frames, near 0 for tonal ones.
                double flatness = Math.Exp(log / (Size / 2 - 1)) / Math.Max(1e-18, sum / (Size / 2 - 1));
                // A breath is a noisy frame with over 48% of its power above 3500 Hz and an RMS
                // under 70% of the loudest block. With BreathReduction .3 the frame is scaled by 1
                // − .21 = .79, and breaths counts frames, not separate breaths.
                if (ch == 0 && options.BreathReduction > 0 && sum > 1e-8 && high / sum > .48 && flatness > .13 && Math.Sqrt(frameEnergy/Size) < maxEnergy * .7)
                { breathScale = 1 - options.BreathReduction * .7; breaths++; }
                for (int i = 0; i < Size; i++)
                {
                    double p = spectrum[i].Magnitude * spectrum[i].Magnitude;
                    // The squared gain is 1 − 1.5·NR·noise/power, floored at (1 − .75·NR)². With
                    // NR .5 the floor gain is .625, and a bin at three times the noise power keeps
                    // sqrt(.75) ≈ .87.
                    double scale = (options.NoiseReduction == 0 ? 1 : Math.Sqrt(Math.Clamp(1 - options.NoiseReduction * 1.5 * noise[ch][i] / Math.Max(1e-18, p), Math.Pow(1 - options.NoiseReduction * .75, 2), 1))) * breathScale;
                    spectrum[i] *= scale;
                }
                // Only the real part of the inverse transform is kept. It is windowed again and
                // summed into result, then divided by overlap; uncovered frames fall back to the
                // click-repaired copy.
                SpectralTransform.Fft(spectrum, true);
                for (int i = 0; i < Size; i++)
                {
                    int x = start + i;
                    if (x >= 0 && x < audio.Frames) result[x * audio.Channels + ch] += (float)(spectrum[i].Real * window[i]);
                }
            }
        }
        // Complements scale by 1/overlap without extra temporary frame arrays.
        for (int i = 0; i < audio.Frames; i++)
            for (int ch = 0; ch < audio.Channels; ch++)
                result[i * audio.Channels + ch] = overlap[i] > 1e-10 ? (float)(result[i * audio.Channels + ch] / overlap[i]) : output[i * audio.Channels + ch];
        // The profile description tells which way the noise estimate was made.
        return new(new(result, audio.Rate, audio.Channels), clicks, breaths,
            options.ProfileStart >= 0 ? "User-selected noise-only interval" : "Quiet-frame spectral estimate; audition to protect quiet consonants");
    }

    public static (ClipAudio Audio, double OffsetSeconds, double Confidence) Align(ClipAudio target, ClipAudio reference,
        double maximumSeconds = 1.0)
    {
        // Compare phrase RMS envelopes rather than matching waveforms.  It tolerates
        // different DAW faders, EQ, compressors and distortion while ignoring timbre.
        if (target.Rate != reference.Rate) reference = SignalResampling.ToRate(reference, target.Rate);
        // The hop is 1% of the rate, so envelopes hold 100 values per second; at 48000 Hz each
        // value covers 480 frames.
        int hop = Math.Max(1, target.Rate / 100);
        // Each envelope value is the RMS of the channel-averaged signal over one hop, and a final
        // partial hop is divided by its actual length.
        double[] Envelope(ClipAudio audio)
        {
            var result = new double[(audio.Frames + hop - 1) / hop];
            for (int i = 0; i < result.Length; i++)
            {
                double sum = 0; int end = Math.Min(audio.Frames, (i + 1) * hop);
                for (int frame = i * hop; frame < end; frame++)
                {
                    double mid = 0;
                    for (int ch = 0; ch < audio.Channels; ch++) mid += audio.Samples[frame * audio.Channels + ch] / audio.Channels;
                    sum += mid * mid;
                }
                result[i] = Math.Sqrt(sum / Math.Max(1, end - i * hop));
            }
            return result;
        }
        var source = Envelope(reference); var aligned = Envelope(target);
        // The lag is counted in envelope steps: maximumSeconds·100, capped at 200 steps (2 s), so
        // the default searches ±100.
        int maxLag = (int)Math.Min(200, Math.Max(0, maximumSeconds * 100));
        int bestLag = 0; double best = double.NegativeInfinity;
        for (int lag = -maxLag; lag <= maxLag; lag++)
        {
            // Only indices where both envelopes exist are compared. A lag is skipped when that
            // overlap is shorter than 30 steps or 60% of the reference envelope, whichever is
            // smaller.
            int from = Math.Max(0, -lag), to = Math.Min(source.Length, aligned.Length - lag);
            if (to - from < Math.Min(30, source.Length * .6)) continue;
            double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
            int count = to - from;
            for (int i = from; i < to; i++)
            {
                double a = source[i], b = aligned[i + lag];
                sa += a; sb += b; saa += a * a; sbb += b * b; sab += a * b;
            }
            double den = Math.Sqrt(Math.Max(0, (saa - sa * sa / count) * (sbb - sb * sb / count)));
            // This is the Pearson correlation of the overlapping envelopes; a flat envelope has no
            // variance and scores −1.
            double corr = den > 1e-12 ? (sab - sa * sb / count) / den : -1;
            if (corr > best) { best = corr; bestLag = lag; }
        }
        if (best < .5) throw new InvalidOperationException("No confident phrase-envelope alignment found. Keep manual timing for this performance.");
        // With a best lag of 5 at 48000 Hz, offset is 2400 frames (0.05 s). moved[i] reads target
        // frame i+2400, so the content moves earlier and the last 2400 frames stay silent.
        int offset = bestLag * hop;
        var moved = new float[target.Samples.Length];
        for (int i = 0; i < target.Frames; i++)
        {
            int source2 = i + offset;
            if (source2 >= 0 && source2 < target.Frames)
                for (int ch = 0; ch < target.Channels; ch++) moved[i * target.Channels + ch] = target.Samples[source2 * target.Channels + ch];
        }
        return (new(moved, target.Rate, target.Channels), offset / (double)target.Rate, best);
    }
}

public sealed record RestorationResult(ClipAudio Audio, int ClicksRepaired, int BreathCandidates, string ProfileDescription);

/// <summary>
/// Cleanup strengths from 0 to 1 and the noise-only profile interval in clip seconds; a profile
/// start below zero means the quiet frames are found automatically.
/// </summary>
public sealed class RestorationOptions
{
    public double NoiseReduction { get; set; } = .5;
    public double BreathReduction { get; set; } = .3;
    public bool RemoveClicks { get; set; } = true;
    public double ProfileStart { get; set; } = -1;
    public double ProfileEnd { get; set; } = -1;
    /// <summary>
    /// A negative ProfileStart skips the interval check, so ProfileEnd is ignored. A NaN start
    /// fails the finiteness test and throws.
    /// </summary>
    public void Validate(double clipSeconds)
    {
        if (!double.IsFinite(NoiseReduction) || NoiseReduction is < 0 or > 1 || !double.IsFinite(BreathReduction) || BreathReduction is < 0 or > 1)
            throw new System.IO.InvalidDataException("Cleanup strengths must be between 0 and 1.");
        if (ProfileStart < 0) return;
        if (!double.IsFinite(ProfileStart) || !double.IsFinite(ProfileEnd) || ProfileEnd <= ProfileStart || ProfileEnd > clipSeconds)
            throw new System.IO.InvalidDataException("Choose a noise-only interval inside the clip, or -1 for automatic.");
    }
}
