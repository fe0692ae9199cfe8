/*
 * Turns a 6×16 step grid into a MIDI drum pattern and synthesizes single drum hits into a 48 kHz
 * float buffer. Voices and Notes are parallel arrays indexed by grid row, and AddHit chooses its
 * sound from those same General MIDI note numbers.
 */
using NAudio.Midi;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valvalin;

public static class BeatStudio
{
    public static readonly string[] Voices = ["KICK", "SNARE", "CLOSED HAT", "OPEN HAT", "CLAP", "TOM"];
    public static readonly int[] Notes = [36, 38, 42, 46, 39, 45];

    public static MidiPattern Pattern(bool[,] steps, int bars, double swing, int velocity = 100)
    {
        // Rejects any grid that is not 6 rows by 16 sixteenth steps, bars outside 1–8, swing
        // outside 0–0.6 or non-finite, and velocity outside MIDI's 1–127.
        if (steps.GetLength(0) != 6 || steps.GetLength(1) != 16 || bars is < 1 or > 8 || !double.IsFinite(swing) || swing is < 0 or > .6 || velocity is < 1 or > 127) throw new ArgumentException("Invalid beat pattern.");
        var pattern = new MidiPattern { Instrument = "VALVALIN Drums", Beats = bars * 4 };
        for (int bar = 0; bar < bars; bar++) for (int voice = 0; voice < 6; voice++) for (int step = 0; step < 16; step++) if (steps[voice, step])
        {
            // Odd steps are delayed by swing times a sixteenth, e.g. bar 1, step 3, swing 0.4
            // gives 4 + 0.75 + 0.1 = 4.85 beats.
            double beat = bar * 4 + step * .25 + (step % 2 == 1 ? swing * .25 : 0);
            // Length is clipped so a swung last step cannot run past the pattern end; closed-hat
            // offbeats are 20 velocity lower, never below 1.
            pattern.Notes.Add(new() { Beat = beat, Length = Math.Min(.18, pattern.Beats - beat), Note = Notes[voice], Velocity = voice == 2 && step % 2 == 1 ? Math.Max(1, velocity - 20) : velocity });
        }
        return pattern;
    }

    public static void AddHit(float[] destination, int start, int end, int note, int velocity, int seed, double tune = 0, double decay = 1)
    {
        // A fixed seed makes each hit's noise repeatable. The natural length in seconds depends on
        // the note, and 42 plus any unlisted note use the short 0.075 s.
        var random = new Random(seed); double phase = 0, previousNoise = 0, length = note switch { 36 => .65, 38 => .24, 46 => .5, 39 => .2, 45 => .38, _ => .075 };
        // tune is in semitones, so +12 doubles the pitch. end is extended to the natural length
        // times decay and clamped to the buffer, e.g. a kick at decay 1 spans at least 0.65 ×
        // 48,000 = 31,200 samples.
        double pitch = Math.Pow(2, tune / 12); end = Math.Min(destination.Length, Math.Max(end, start + (int)(length * decay * 48_000)));
        for (int index = start; index < end; index++)
        {
            // Envelope time is divided by decay, so decay 2 makes every envelope fall half as
            // fast; the noise difference acts as brighter, high-passed noise.
            double t = (index - start) / 48_000.0, environmentTime = t / decay, noise = random.NextDouble() * 2 - 1, derivative = noise - previousNoise; previousNoise = noise;
            // Kick and tom accumulate phase so their pitch can glide, the kick falling from 152 Hz
            // toward 47 Hz; the "is var _ && true" test always picks the first branch after
            // updating phase.
            double value = note switch {
                36 => (phase += 2 * Math.PI * (47 + 105 * Math.Exp(-environmentTime * 35)) * pitch / 48_000) is var _ && true ? Math.Sin(phase) * Math.Exp(-environmentTime * 9) + derivative * .12 * Math.Exp(-environmentTime * 180) : 0,
                38 => (noise * .7 + Math.Sin(2 * Math.PI * 185 * t * pitch) * .3) * Math.Exp(-environmentTime * 21),
                39 => derivative * (Math.Exp(-environmentTime * 50) + (t > .009 ? Math.Exp(-(t - .009) * 90) : 0) + (t > .019 ? Math.Exp(-(t - .019) * 40) : 0)) * .25,
                45 => (phase += 2 * Math.PI * (110 + 75 * Math.Exp(-environmentTime * 20)) * pitch / 48_000) is var __ && true ? Math.Sin(phase) * Math.Exp(-environmentTime * 13) : 0,
                _ => (derivative * .35 + Math.Sin(2 * Math.PI * 7100 * t * pitch) * Math.Sin(2 * Math.PI * 9970 * t * pitch) * .15) * Math.Exp(-environmentTime * (note == 46 ? 10 : 75)) };
            // A linear fade over the last 240 samples (5 ms at 48 kHz) avoids a click at end; the
            // hit is mixed into the existing samples, not written over them.
            double fade = Math.Min(1, (end - index) / 240.0); destination[index] += (float)(value * fade * velocity / 127 * .6);
        }
    }
}
