/*
 * Renders a MIDI pattern to a stereo 48 kHz clip and writes it to a file. Render checks tempo and
 * length, then sizes one interleaved buffer for the pattern plus the synth or sampler release
 * tail. Each note is mixed in through one of three paths: the oscillator synth, the sampler, or a
 * beat-pad lane that plays either the pad's sample or a generated hit. Sample audio is loaded once
 * per path in each call and resampled to the render rate. After mixing, non-finite output is
 * rejected and loud mixes are scaled down before writing.
 */
using System.Text.Json;
using NAudio.Dsp;

namespace Valvalin;

/// <summary>Renders compact melodic MIDI clips with the studio's built-in oscillator instruments.</summary>
public static class InstrumentRenderer {
    const int Rate = 48_000;

    public static void Render(MidiPattern pattern, double bpm, string file) {
        pattern.Validate();
        if (!double.IsFinite(bpm) || bpm is < 20 or > 400) throw new InvalidDataException("Invalid instrument tempo.");
        // Beat pads add no release, so their tails stop at the pattern end.
        double release = pattern.Instrument == "VALVALIN Synth" ? pattern.Synth.Envelope.Release : pattern.Instrument == "VALVALIN Sampler" ? pattern.Sampler.Envelope.Release : 0;
        Func<MidiNote, double> noteSeconds = n => n.Length * 60 / bpm;
        // For example, 8 beats at 120 bpm gives 4 s, plus any release.
        double seconds = pattern.Beats * 60 / bpm + release;
        if (seconds > 600 || pattern.Notes.Sum(noteSeconds) > 3600) throw new InvalidOperationException("Render up to ten minutes with up to one hour of combined note durations at once.");
        // Frames times two for interleaved stereo, so frame i sits at 2i (left) and 2i+1 (right);
        // 4.5 s gives 216000 frames and 432000 floats.
        var output = new float[(int)Math.Round(seconds * Rate) * 2];
        // Scratch buffer for generated pad hits, 5 s at 48 kHz; longer hits are cut to it.
        var hit = new float[240_000];
        var samples = new Dictionary<string, ClipAudio>(StringComparer.OrdinalIgnoreCase);
        ClipAudio SampleAudio(string path) {
            if (!samples.TryGetValue(path, out var audio)) {
                var probe = new AudioTrack { File = path };
                AudioFiles.Inspect(probe);
                // The duration is checked from the file before decoding, so overlong samples fail
                // before their audio is loaded.
                if (probe.FileDuration > 600) throw new InvalidOperationException("Choose samples up to ten minutes.");
                audio = SignalResampling.ToRate(ClipAudio.Load(probe, 600), Rate);
                samples[path] = audio;
            }
            return audio;
        }
        if (pattern.Instrument == "VALVALIN Sampler" && pattern.Sampler.File == "") throw new InvalidOperationException("Load a sample in Sound design first.");
        foreach (var note in pattern.Notes) {
            // Start frame from beats; beat 2 at 120 bpm is 1 s, or frame 48000.
            int start = (int)Math.Round(note.Beat * 60 / bpm * Rate);
            double hold = noteSeconds(note);
            if (pattern.Instrument == "VALVALIN Synth") Synth(output, start, note, hold, pattern.Synth);
            else if (pattern.Instrument == "VALVALIN Sampler") Sample(output, start, note, hold, pattern.Sampler, SampleAudio(pattern.Sampler.File), .8f, 0);
            else {
                // The lane is the note's position in BeatStudio.Notes; notes that match no lane
                // are skipped.
                int lane = Array.IndexOf(BeatStudio.Notes, note.Note);
                if (lane < 0) continue;
                var pad = pattern.BeatProject.Pads[lane];
                if (pad.Gain == 0) continue;
                if (pad.Sample.File != "") {
                    // The JSON round trip yields a separate copy, so adding the pad's tune does
                    // not change the stored pad sample.
                    var voice = JsonSerializer.Deserialize<SampleVoice>(JsonSerializer.Serialize(pad.Sample))!;
                    voice.Tune += pad.Tune;
                    var audio = SampleAudio(voice.File);
                    // Looping voices play for the hold scaled by pad decay, while one-shots play
                    // the crop length divided by the pitch ratio; a 2 s crop at ratio 2 lasts 1 s.
                    double multiplier = Math.Pow(2, (note.Note - voice.RootNote + voice.Tune) / 12), available = voice.Loop ? hold * pad.Decay : ((voice.End > 0 ? voice.End : audio.Frames / (double)Rate) - voice.Start) / multiplier;
                    Sample(output, start, note, available, voice, audio, pad.Gain, pad.Pan);
                } else {
                int count = Math.Min(hit.Length, output.Length / 2 - start);
                // The scratch buffer is reused for every hit, so each note clears it first.
                Array.Clear(hit, 0, count);
                // The seed is built from the note and start frame, so a given note at a given spot
                // renders the same every time.
                BeatStudio.AddHit(hit, 0, Math.Min(count, (int)(hold * Rate)), note.Note, note.Velocity, note.Note * 7919 + start, pad.Tune, pad.Decay);
                for (int i = 0; i < count; i++) {
                    // Positive pan lowers the left side and negative pan lowers the right; at pan
                    // 0.5 the left gets half gain and the right full gain.
                    output[(start + i) * 2] += hit[i] * pad.Gain * (pad.Pan > 0 ? 1 - pad.Pan : 1);
                    output[(start + i) * 2 + 1] += hit[i] * pad.Gain * (pad.Pan < 0 ? 1 + pad.Pan : 1);
                }
                }
            }
        }
        // Checked before normalising, since a NaN or infinity would spoil the peak and the
        // scaling.
        if (output.Any(x => !float.IsFinite(x))) throw new InvalidDataException("Instrument produced invalid samples.");
        double peak = output.Select(Math.Abs).DefaultIfEmpty(0).Max();
        // Only scales down; a peak of 1.9 multiplies every sample by 0.5.
        if (peak > .95) for (int i = 0; i < output.Length; i++) output[i] *= (float)(.95 / peak);
        new ClipAudio(output, Rate, 2).Write(file);
    }

    /// <summary>
    /// Reads the crop between frames a and b with linear interpolation, moving the read position by
    /// the pitch ratio on each output frame.
    /// </summary>
    static void Sample(float[] output, int start, MidiNote note, double hold, SampleVoice voice, ClipAudio audio, float gain, float pan) {
        voice.Validate();
        int a = (int)Math.Round(voice.Start * Rate), b = voice.End > 0 ? (int)Math.Round(voice.End * Rate) : audio.Frames;
        if (a < 0 || b > audio.Frames || b <= a) throw new InvalidDataException("Sampler crop exceeds its source.");
        float Value(double position, int channel) {
            // The position is relative to the crop; reverse reads backward from b - 1, and the
            // clamp keeps both read indices inside the crop.
            double p = Math.Clamp(voice.Reverse ? b - 1 - position : a + position, a, b - 1);
            int i = (int)p, next = Math.Min(b - 1, i + 1); double t = p - i;
            // Mono sources feed both output channels because the channel index is capped at the
            // last source channel.
            return (float)(audio.Samples[i * audio.Channels + Math.Min(channel, audio.Channels - 1)] * (1 - t) + audio.Samples[next * audio.Channels + Math.Min(channel, audio.Channels - 1)] * t);
        }
        double speed = Math.Pow(2, (note.Note - voice.RootNote + voice.Tune) / 12), position = 0;
        // The loop fade is 240 frames (5 ms) or a quarter of the crop, whichever is smaller.
        int length = b - a, total = Math.Min(output.Length / 2 - start, (int)Math.Ceiling((hold + voice.Envelope.Release) * Rate)), fade = Math.Min(240, length / 4);
        for (int i = 0; i < total; i++) {
            // The wrap lands at fade, not 0, because the head was already blended in; with length
            // 1000, fade 240 and position 1003 it becomes 243.
            if (position >= length) { if (!voice.Loop) break; position = fade + (position - length) % Math.Max(1, length - fade); }
            double time = i / (double)Rate, envelope = voice.Envelope.At(time, hold) * note.Velocity / 127 * gain;
            // One-shots ramp to silence over roughly the last 96 output frames before the crop
            // ends.
            if (!voice.Loop) envelope *= Math.Min(1, (length - position) / speed / 96);
            for (int ch = 0; ch < 2; ch++) {
                float y = Value(position, ch);
                if (voice.Loop) { // A short loop fade reduces clicks at the wrap point.
                    int n = fade;
                    if (n > 0 && position > length - n) { double t = (position - length + n) / n; y = (float)(y * (1 - t) + Value(position - length + n, ch) * t); }
                }
                output[(start + i) * 2 + ch] += (float)(y * envelope * (ch == 0 ? pan > 0 ? 1 - pan : 1 : pan < 0 ? 1 + pan : 1));
            }
            position += speed;
        }
    }

    /// <summary>
    /// A polynomial correction that is non-zero only within one phase step on either side of the
    /// wrap at 0/1.
    /// </summary>
    static double Blep(double t, double step) {
        if (t < step) { t /= step; return t + t - t * t - 1; }
        if (t > 1 - step) { t = (t - 1) / step; return t * t + t + t + 1; }
        return 0;
    }

    static double Wave(string shape, double phase, double step) => shape switch {
        // Band-limited steps reduce aliasing on saw and square waves.
        "Saw" => phase * 2 - 1 - Blep(phase, step),
        "Square" => (phase < .5 ? 1 : -1) + Blep(phase, step) - Blep((phase + .5) % 1, step),
        "Triangle" => 1 - 4 * Math.Abs(phase - .5),
        _ => Math.Sin(phase * Math.PI * 2)
    };

    static void Synth(float[] output, int start, MidiNote note, double hold, SynthVoice voice) {
        // MIDI note 69 is 440 Hz; note 81 gives 880 Hz.
        double freq = 440 * Math.Pow(2, (note.Note - 69) / 12.0);
        // The step is the phase advance per frame, capped at 0.45 of a cycle.
        double p1 = 0, step1 = Math.Min(.45, freq / Rate);
        // The second oscillator starts a little out of phase and is detuned in cents, at 1200
        // cents per octave.
        double p2 = .13, step2 = Math.Min(.45, freq * Math.Pow(2, voice.DetuneCents / 1200) / Rate);
        double sub = 0;
        var rng = new Random(note.Note * 7919 + start);
        // A new filter for each note, so filter state does not carry over between notes.
        var filter = BiQuadFilter.LowPassFilter(Rate, (float)voice.CutoffHz, (float)voice.Resonance);
        int n = Math.Min(output.Length / 2 - start, (int)Math.Ceiling((hold + voice.Envelope.Release) * Rate));
        for (int i = 0; i < n; i++) {
            double raw = Wave(voice.OscillatorA, p1, step1) * (1 - voice.Blend) + Wave(voice.OscillatorB, p2, step2) * voice.Blend
                + Math.Sin(sub * Math.PI * 2) * voice.Sub + (rng.NextDouble() * 2 - 1) * voice.Noise;
            // The 0.2 factor leaves headroom for overlapping notes.
            float y = (float)(filter.Transform((float)raw) * voice.Envelope.At(i / (double)Rate, hold) * note.Velocity / 127 * .2);
            output[(start + i) * 2] += y; output[(start + i) * 2 + 1] += y;
            // The sub advances at half of step1, one octave below the main oscillator.
            p1 = (p1 + step1) % 1; p2 = (p2 + step2) % 1; sub = (sub + step1 * .5) % 1;
        }
    }
}
