/*
 * Retunes a monophonic vocal clip toward scale notes or manual per-note targets. Correct detects a
 * pitch track, smooths it into a sustained-note contour, and for each voiced run places analysis
 * marks on waveform peaks one source period apart. Windowed grains from those marks are laid down
 * again at the corrected period, normalised by their summed windows and faded into the original,
 * then formant shifting and timing edits follow. HzAt clamps to the first and last frame of the
 * current run, so both must be set before each run's lookups.
 */
namespace Valvalin;

/// <summary>Monophonic tuner with a per-note target map.</summary>
public static class ValvalinPitchEngine
{
    /// <summary>
    /// Root is a pitch class 0 to 11, and up to 256 targets are allowed, each inside the clip with
    /// 1 ms tolerance and MIDI 24 to 108; the default length leaves target ends unbounded.
    /// </summary>
    public static void ValidateSettings(PitchSettings settings, double seconds = double.MaxValue)
    {
        if (settings.Root is < 0 or > 11 ||
            settings.Scale is not ("Chromatic" or "Major" or "Minor") ||
            !double.IsFinite(settings.Strength) || settings.Strength is < 0 or > 1
            || !double.IsFinite(settings.RetuneMs) || settings.RetuneMs is < 0 or > 500
            || !double.IsFinite(settings.Humanize) || settings.Humanize is < 0 or > 1
            || !double.IsFinite(settings.GlideProtection) || settings.GlideProtection is < 0 or > 1
            || !double.IsFinite(settings.FormantSemitones) || Math.Abs(settings.FormantSemitones) > 6)
            throw new ArgumentOutOfRangeException(nameof(settings));
        if (settings.Targets is { } notes &&
            (notes.Count > 256 || notes.Any(t => !double.IsFinite(t.Start) || !double.IsFinite(t.End) ||
                t.Start < 0 || t.End <= t.Start || t.End > seconds + .001 || t.Midi is < 24 or > 108)))
            throw new ArgumentException("Invalid note target region");
        VocalTiming.Validate(settings.TimingEdits, seconds);
    }

    /// <summary>Closest scale note to a MIDI pitch.</summary>
    public static int NearestNote(double midi, PitchSettings settings)
    {
        // Seven candidates around the rounded pitch are kept if their pitch class relative to Root
        // is in the scale, and the nearest wins, ties going to the lower note: 61.4 in C major
        // leaves 59, 60, 62 and 64, and 62 wins.
        int[] scale = settings.Scale == "Major" ? [0, 2, 4, 5, 7, 9, 11] :
            settings.Scale == "Minor" ? [0, 2, 3, 5, 7, 8, 10] : [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
        return Enumerable.Range((int)Math.Round(midi) - 3, 7).Where(n => scale.Contains(((n - settings.Root) % 12 + 12) % 12))
            .OrderBy(n => Math.Abs(n - midi)).First();
    }

    public static ClipAudio Correct(ClipAudio audio, PitchSettings settings)
    {
        ValidateSettings(settings, audio.Seconds);
        var targets = settings.Targets?.ToArray() ?? [];
        // With zero strength only the formant and timing edits are applied.
        if (settings.Strength == 0) return
            VocalTiming.Apply(FormantProcessor.Shift(audio, settings.FormantSemitones, 150), settings.TimingEdits);
        var mono = audio.Mono();
        var track = MusicAnalysis.PitchTrack(mono, audio.Rate);
        int first = 0, last = track.Count - 1;
        double HzAt(double sample)
        {
            // Pitch frames sit every 20 ms from 40 ms onward. Example: at 48 kHz, sample 48000 is
            // 1 s, so frame (1 - 0.04) / 0.02 = 48. The 20 ms padding around a voiced run reads
            // the run's own edge frames, not the unvoiced ones beside it.
            int index = Math.Clamp((int)Math.Round((sample / audio.Rate - .04) / .02), first, last);
            return track[index].Hertz;
        }
        // Fewer than three voiced frames is refused; this also guarantees the median at the end
        // has frames to read.
        if (track.Count(p => p.Hertz > 0) < 3)
            throw new InvalidOperationException("No stable monophonic pitch detected. Select an isolated vocal.");
        // Build a sustained source-note contour first so vibrato can remain
        // expressive rather than being flattened.
        var expected = new double[track.Count];
        double expectation = double.NaN;
        for (int i = 0; i < track.Count; i++)
        {
            double midi = track[i].Midi;
            if (!double.IsFinite(midi))
            {
                expected[i] = double.NaN;
                expectation = double.NaN;
            }
            else
            {
                // A pitch within 1.1 semitones pulls the running value 16% of the way: from 60, a
                // frame at 60.5 gives 60.08. A bigger jump or an unvoiced frame restarts the
                // contour.
                expectation = double.IsFinite(expectation) && Math.Abs(midi - expectation) <= 1.1
                    ? expectation + (midi - expectation) * 0.16
                    : midi;
                expected[i] = expectation;
            }
        }

        var output = audio.Samples.Select(x => (float)x).ToArray();
        var near = new double[audio.Samples.Length];
        var weight = new double[audio.Frames];
        for (int i = 0; i < track.Count;)
        {
            while (i < track.Count && track[i].Hertz <= 0) i++;
            if (i >= track.Count) break;
            first = i;
            while (i < track.Count && track[i].Hertz > 0) i++;
            last = i - 1;
            // Each voiced run is widened by 20 ms on both sides and clamped to the clip; runs
            // under 60 ms stay untouched, and since i has already passed the run, skipping cannot
            // loop.
            int start = Math.Max(0, (int)((track[first].Seconds - .02) * audio.Rate));
            int end = Math.Min(audio.Frames, (int)((track[last].Seconds + .02) * audio.Rate));
            if (end - start < audio.Rate * .06) continue;
            // Overlapping, Hann-windowed pitch-locked grains preserve vibrato,
            // consonants and source clicks while being designed for arbitrary pitch ratios.
            var synthesis = new List<int>();
            var measured = HzAt(start);
            if (measured <= 0) continue;
            // Grain placement must next follow the original pitch contour, never
            // its corrected target. Otherwise flat notes and large retunes both
            // create periodic double-spaced splices (the “staircase” artifact).
            int middle = (int)(start + audio.Rate / measured);
            int radius = Math.Max(2, (int)(audio.Rate / measured * .45));
            int Peak(int m, int reach)
            {
                int left = Math.Max(start, m - reach), right = Math.Min(end - 1, m + reach), p = left;
                for (int n = left + 1; n <= right; n++) if (mono[n] > mono[p]) p = n;
                return p;
            }
            synthesis.Add(Peak(middle, radius));
            // Each next mark is the loudest sample within 20% of a period around one period after
            // the last; marks stop when they fail to advance more than two samples or reach the
            // run end, and runs with under three marks are skipped.
            while (synthesis[^1] < end - 2)
            {
                measured = HzAt(synthesis[^1]);
                if (measured <= 0) break;
                double period = audio.Rate / measured;
                int next = Peak(synthesis[^1] + (int)Math.Round(period), Math.Max(2, (int)(period * .2)));
                if (next <= synthesis[^1] + 2 || next >= end - 1) break;
                synthesis.Add(next);
            }
            if (synthesis.Count < 3) continue;
            int cursor = 0, lastTarget = -999;
            double synth = synthesis[0], glideStart = synth, semitones = 0;
            bool semitoneStarted = false;
            while (synth < synthesis[^1])
            {
                while (cursor + 1 < synthesis.Count && Math.Abs(synthesis[cursor + 1] - synth) < Math.Abs(synthesis[cursor] - synth)) cursor++;
                int analysis = synthesis[cursor];
                measured = HzAt(synth);
                if (measured <= 0) break;
                double pitchBeforeTarget = 69 + 12 * Math.Log2(measured / 440);
                int idx = Math.Clamp((int)Math.Round((synth / audio.Rate - .04) / .02), 0, track.Count - 1);
                double expectedMidi = double.IsFinite(expected[idx]) ? expected[idx] : pitchBeforeTarget;
                // A manual target covering the current time wins, the last match if several
                // overlap; otherwise the nearest scale note comes from the smoothed contour or the
                // raw pitch.
                var local = targets.LastOrDefault(t => t.Start <= synth / audio.Rate && t.End > synth / audio.Rate);
                int target = local?.Midi ?? NearestNote(
                    settings.PreserveVibrato ? expectedMidi : pitchBeforeTarget, settings);
                if (target != lastTarget) { glideStart = synth; lastTarget = target; }
                double amount = settings.Strength;
                if (local == null)
                {
                    // Humanize eases strength by up to 25% over half a second on one target: at
                    // Humanize 1, 0.25 s in, the factor is 0.875. Glide protection cuts up to 80%
                    // as the contour's slope rises from 2 to 12 semitones per second: 0.1 per
                    // frame is 5, giving 0.76.
                    amount *= 1 - .25 * settings.Humanize * Math.Clamp((synth - glideStart) / audio.Rate / .5, 0, 1);
                    double glide = idx > 0 && double.IsFinite(expected[idx - 1]) ? Math.Abs(expectedMidi - expected[idx - 1]) / .02 : 0;
                    amount *= 1 - .8 * settings.GlideProtection * Math.Clamp((glide - 2) / 10, 0, 1);
                }
                // Pin only the source note during a grain; do not inherit the
                // previously corrected target or a sustained neighbour note.
                double deltaToTarget = (target - (local == null && settings.PreserveVibrato ? expectedMidi : pitchBeforeTarget)) * amount;
                if (Math.Abs(deltaToTarget) > 12)
                    throw new InvalidOperationException("Use a manual target within one octave of the recorded note.");
                // The shift moves toward its target once per period with time constant RetuneMs:
                // at 200 Hz and 50 ms each step covers about 9.5% of the gap; 0 jumps at once, as
                // does the first grain.
                double retune = settings.RetuneMs <= 0 ? 1 : 1 - Math.Exp(-(1 / measured) / (settings.RetuneMs / 1000));
                if (!semitoneStarted) { semitones = deltaToTarget; semitoneStarted = true; }
                else semitones += retune * (deltaToTarget - semitones);
                double pitch = measured * Math.Pow(2, semitones / 12);
                int span = (int)Math.Round(audio.Rate / measured), center = (int)Math.Round(synth);
                // Each grain spans one period either side under a Hann window, 1 at the centre and
                // 0 at the ends; stepping synth by the new period sets the pitch, so 200 Hz raised
                // 12 semitones at 48 kHz lays grains every 120 samples, not 240.
                for (int k = -span; k <= span; k++)
                {
                    int source = analysis + k, position = center + k;
                    if (source < start || source >= end || position < start || position >= end) continue;
                    double window = .5 + .5 * Math.Cos(Math.PI * k / span);
                    weight[position] += window;
                    for (int channel = 0; channel < audio.Channels; channel++)
                        near[position * audio.Channels + channel] += audio.Samples[source * audio.Channels + channel] * window;
                }
                synth += audio.Rate / pitch;
            }
            // Only samples with window coverage above 0.05 are replaced, and w blends from the
            // original at the run edges to the resynthesis 15 ms in; other samples keep the copied
            // input.
            int ramp = Math.Max(1, (int)(audio.Rate * .015));
            for (int n = start; n < end; n++) if (weight[n] > .05)
            {
                double w = Math.Clamp(Math.Min(n - start, (end - 1 - n)) / (double)ramp, 0, 1);
                for (int ch = 0; ch < audio.Channels; ch++)
                {
                    int index = n * audio.Channels + ch;
                    output[index] = (float)(audio.Samples[index] * (1 - w) + near[index] / weight[n] * w);
                }
            }
        }
        if (output.Any(x => !float.IsFinite(x))) throw new InvalidOperationException("Pitch processing produced an invalid sample.");
        // The upper median of voiced frequencies is the formant shifter's reference pitch, where
        // the zero-strength path passes 150.
        var ordered = track.Where(p => p.Hertz > 0).Select(p => p.Hertz).Order().ToArray();
        double median = ordered[ordered.Length / 2];
        return VocalTiming.Apply(FormantProcessor.Shift(
            new ClipAudio(output, audio.Rate, audio.Channels), settings.FormantSemitones, median),
            settings.TimingEdits);
    }
}
