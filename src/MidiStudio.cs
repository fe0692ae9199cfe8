/*
 * Moves a MidiPattern between Standard MIDI Files and rendered audio. Export writes one track at
 * 480 ticks per quarter with a single tempo event, and Import reads a fixed-tempo file back into a
 * new pattern. Render either hands the pattern to InstrumentRenderer or synthesizes simple tones
 * itself into a mono 48 kHz float WAV. Export and Render validate the pattern and tempo first;
 * Import validates what it built.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Midi;
using NAudio.Wave;

namespace Valvalin;

public static class MidiStudio
{
    public static void Export(MidiPattern pattern, double bpm, string path)
    {
        pattern.Validate();if(!double.IsFinite(bpm)||bpm<20||bpm>400) throw new ArgumentOutOfRangeException(nameof(bpm));
        var events = new MidiEventCollection(1, 480);
        // Tempo is stored as microseconds per quarter note: 120 bpm gives 500000.
        events.AddEvent(new TempoEvent((int)Math.Round(60_000_000 / bpm), 0), 0);
        foreach (var note in pattern.Notes)
        {
            // Beats become ticks at 480 per beat (beat 1.5 is tick 720) on channel 1, with a note
            // length of at least one tick.
            var on = new NoteOnEvent((long)Math.Round(note.Beat * 480), 1, note.Note, note.Velocity, Math.Max(1, (int)Math.Round(note.Length * 480)));
            events.AddEvent(on, 0); events.AddEvent(on.OffEvent, 0);
        }
        events.PrepareForExport(); MidiFile.Export(path, events);
    }

    public static (MidiPattern Pattern, double Bpm) Import(string path)
    {
        // Read with strict checking turned off.
        var file = new MidiFile(path, false);
        // A non-positive division means SMPTE time rather than ticks per quarter note.
        if (file.DeltaTicksPerQuarterNote <= 0) throw new InvalidDataException("SMPTE MIDI timing is not supported.");
        // Only distinct tempo values count, so repeated identical tempo events still import.
        var tempos = file.Events.SelectMany(e => e).OfType<TempoEvent>().Select(e => e.MicrosecondsPerQuarterNote).Distinct().ToArray();
        if (tempos.Length > 1) throw new InvalidDataException("This editor imports fixed-tempo MIDI. Render a fixed-tempo MIDI file first.");
        var pattern = new MidiPattern();
        // Velocity-zero note-ons act as note-offs, and note-ons without a paired off are skipped.
        foreach (var note in file.Events.SelectMany(e => e).OfType<NoteOnEvent>().Where(e => e.Velocity > 0 && e.OffEvent != null))
            pattern.Notes.Add(new MidiNote { Beat = note.AbsoluteTime / (double)file.DeltaTicksPerQuarterNote, Length = note.NoteLength / (double)file.DeltaTicksPerQuarterNote, Note = note.NoteNumber, Velocity = note.Velocity });
        // Length rounds the last note end up to a multiple of four beats, minimum 16: an end at
        // 17.5 gives ceil(4.375)*4 = 20; no notes gives 16.
        pattern.Beats = Math.Max(16, Math.Ceiling(pattern.Notes.Select(n => n.Beat + n.Length).DefaultIfEmpty().Max() / 4) * 4);
        pattern.Validate();
        // A file without tempo events defaults to 120 bpm.
        return (pattern, tempos.Length == 0 ? 120 : 60_000_000.0 / tempos[0]);
    }

    public static void Render(MidiPattern pattern, double bpm, string file)
    {
        pattern.Validate();if(!double.IsFinite(bpm)||bpm<20||bpm>400) throw new ArgumentOutOfRangeException(nameof(bpm));
        if (pattern.Instrument is "VALVALIN Synth" or "VALVALIN Sampler" || (pattern.Instrument == "VALVALIN Drums" && pattern.BeatProject != null)) { InstrumentRenderer.Render(pattern, bpm, file); return; }
        const int rate = 48_000; double seconds = pattern.Beats * 60 / bpm;
        // Caps output length; 16 beats at 120 bpm is 8 seconds.
        if (seconds > 600) throw new InvalidOperationException("Render up to ten minutes of MIDI at a time.");
        var audio = new float[(int)Math.Ceiling(seconds * rate)];
        foreach (var note in pattern.Notes)
        {
            // Sample positions from beats; the end is capped to the buffer.
            int start = (int)Math.Round(note.Beat * 60 / bpm * rate), end = Math.Min(audio.Length, (int)Math.Round((note.Beat + note.Length) * 60 / bpm * rate));
            // Equal temperament with note 69 at 440 Hz.
            double f = 440 * Math.Pow(2, (note.Note - 69) / 12.0);
            if (pattern.Instrument == "VALVALIN Drums")
                BeatStudio.AddHit(audio, start, end, note.Note, note.Velocity, note.Note * 7919 + start, 0, 1);
            else
            {
                double attack = pattern.Instrument == "Aurora Pad" ? .08 : .008;
                double release = pattern.Instrument == "Aurora Pad" ? .12 : .025;
                for (int i = start; i < end; i++)
                {
                    double time = (i - start) / (double)rate;
                    double tail = (end - i) / (double)rate;
                    // Linear attack and release ramps multiply, so very short notes never reach
                    // full level.
                    double envelope = Math.Min(1, time / attack) * Math.Min(1, tail / release);
                    double p = 2 * Math.PI * f * time;
                    // Upper harmonics are added only below 21.6 kHz, under the 24 kHz Nyquist
                    // limit.
                    double sample = pattern.Instrument switch
                    {
                        "Sub Bass" => Math.Sin(p) * .85 + Math.Sin(p * 2) * .15,
                        "Aurora Pad" => Math.Sin(p) * .55 + Math.Sin(p * 1.002) * .25 + Math.Sin(p * 2) * .20,
                        "Pulse Lead" => Math.Sin(p) * .75 + (f * 3 < 21_600 ? Math.Sin(p * 3) * .2 : 0),
                        _ => Math.Sin(p) * Math.Exp(-time * 2) + (f * 2 < 21_600 ? Math.Sin(p * 2) * .2 * Math.Exp(-time * 5) : 0),
                    };
                    audio[i] += (float)(sample * envelope * note.Velocity / 127 * .18);
                }
            }
        }
        double peak = audio.Select(x => Math.Abs(x)).DefaultIfEmpty().Max();
        // Loud mixes are scaled so the peak becomes 0.9; quieter ones are left as they are.
        double gain = peak > .9 ? .9 / peak : 1;
        using var writer = new WaveFileWriter(file, WaveFormat.CreateIeeeFloatWaveFormat(rate, 1));
        for (int i = 0; i < audio.Length; i++) audio[i] *= (float)gain;
        writer.WriteSamples(audio, 0, audio.Length);
    }
}
