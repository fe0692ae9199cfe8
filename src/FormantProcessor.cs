/*
 * Moves the spectral envelope of each channel by a ratio of 2^(semitones/12) while leaving the
 * spacing of the harmonics and the length unchanged. It analyses 2048-sample Hann frames every 512
 * samples and smooths each frame's log magnitude by liftering its cepstrum. Each bin is then
 * scaled by the envelope read at that bin divided by the ratio, over the envelope at the bin
 * itself. Overlap-added frames are divided by the summed squared window, and one gain restores the
 * input's energy.
 */
namespace Valvalin;

/// <summary>Shifts vocal formants by up to six semitones while preserving timing.</summary>
public static class FormantProcessor {
    public static ClipAudio Shift(ClipAudio audio, double semitones, double referencePitch = 150) {
        if (!double.IsFinite(semitones) || Math.Abs(semitones) > 6) throw new ArgumentOutOfRangeException(nameof(semitones));
        // Near-zero shifts return an unprocessed copy in a new buffer.
        if (Math.Abs(semitones) < .001) return new((float[])audio.Samples.Clone(), audio.Rate, audio.Channels);
        double ratio = Math.Pow(2, semitones / 12), before = 0;
        var output = new float[audio.Samples.Length];
        var overlap = new double[audio.Frames];
        var accum = new double[audio.Samples.Length];
        var window = Enumerable.Range(0, 2048).Select(i => .5 - .5 * Math.Cos(2 * Math.PI * i / 2047)).ToArray();
        var frame = new System.Numerics.Complex[2048];
        var spectrum = new System.Numerics.Complex[2048];
        var logs = new double[2048];
        // Lifter cutoff of half a reference period in samples, clamped to 24..128; at 48000 Hz and
        // 150 Hz it is 160, so 128.
        int smoothBins = (int)Math.Clamp(audio.Rate / (2 * Math.Max(55, referencePitch)), 24, 128);
        for (int start = -1024; start < audio.Frames; start += 512) {
            for (int i = 0; i < 2048; i++) if (start + i >= 0 && start + i < audio.Frames) overlap[start + i] += window[i] * window[i];
            for (int channel = 0; channel < audio.Channels; channel++) {
                for (int i = 0; i < 2048; i++) frame[i] = new(start + i >= 0 && start + i < audio.Frames ? audio.Samples[(start + i) * audio.Channels + channel] * window[i] : 0, 0);
                SpectralTransform.Fft(frame, false);
                for (int i = 0; i < 2048; i++) spectrum[i] = new(Math.Log(Math.Max(1e-8, frame[i].Magnitude)), 0);
                SpectralTransform.Fft(spectrum, true);
                // Zeroing the higher quefrencies drops the harmonic ripple, leaving only the
                // envelope.
                for (int i = smoothBins + 1; i < 2048 - smoothBins; i++) spectrum[i] = System.Numerics.Complex.Zero;
                SpectralTransform.Fft(spectrum, false);
                for (int i = 0; i < 2048; i++) logs[i] = spectrum[i].Real;
                for (int bin = 0; bin < 2048; bin++) {
                    // Bins above 1024 mirror their positive partner and get the same factor. With
                    // ratio 1.414, bin 400 reads the envelope at 282.84: a=282, b=283, t≈0.84.
                    int folded = Math.Min(bin, 2048 - bin);
                    double source = Math.Clamp(folded / ratio, 0, 1024), t = source - Math.Floor(source);
                    int a = (int)source, b = Math.Min(1024, a + 1);
                    // Clamping the log difference keeps each bin's gain within about 0.25 to 4.
                    double factor = Math.Exp(Math.Clamp(logs[a] * (1 - t) + logs[b] * t - logs[folded], -1.386294, 1.386294));
                    if (folded * (double)audio.Rate / 2048 < 70) factor = 1; // Leave bins below 70 Hz untouched.
                    frame[bin] *= factor;
                }
                SpectralTransform.Fft(frame, true);
                for (int i = 0; i < 2048; i++) if (start + i >= 0 && start + i < audio.Frames) accum[(start + i) * audio.Channels + channel] += frame[i].Real * window[i];
            }
        }
        double after = 0, peak = 0;
        for (int frameIndex = 0; frameIndex < audio.Frames; frameIndex++) for (int channel = 0; channel < audio.Channels; channel++) {
            int i = frameIndex * audio.Channels + channel;
            double value = overlap[frameIndex] > 1e-8 ? accum[i] / overlap[frameIndex] : audio.Samples[i];
            output[i] = (float)value; after += value * value; before += (double)audio.Samples[i] * audio.Samples[i]; peak = Math.Max(peak, Math.Abs(value));
        }
        // Matches the input's RMS unless that would push the peak past 0.98.
        double gain = Math.Min(Math.Sqrt(before / Math.Max(1e-20, after)), .98 / peak);
        if (!double.IsFinite(gain)) gain = 1;
        for (int i = 0; i < output.Length; i++) output[i] = (float)(output[i] * gain);
        return new(output, audio.Rate, audio.Channels);
    }
}
