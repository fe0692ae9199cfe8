/*
 * Synthesizes MIDI notes as a 48 kHz stereo float stream, which NAudio pulls through Read. NoteOn,
 * NoteOff, Pedal and Silence change the shared voice list from other threads, under a lock on that
 * list. Read mixes all voices one frame at a time and drops the ones that have finished.
 */
using NAudio.Wave;
namespace Valvalin;

public sealed class MidiAudition : ISampleProvider
{
    /// <summary>
    /// This list is also the lock object for every member that reads or changes voices or pedal.
    /// </summary>
    private readonly List<Voice> voices = [];
    public string Instrument { get; set; } = "Glass Keys";
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    private bool pedal;
    /// <summary>
    /// Once 32 voices are sounding, the oldest is dropped first. A drum note renders one second of
    /// hit into its own buffer here, so Read only has to copy samples from it.
    /// </summary>
    public void NoteOn(int note, int velocity) { lock (voices) { if (voices.Count >= 32) voices.RemoveAt(0); Voice v = new() { Note = note, Velocity = velocity }; if (Instrument == "VALVALIN Drums") { v.Drum = new float[48000]; BeatStudio.AddHit(v.Drum, 0, 48000, note, velocity, note * 7919, 0, 1); } voices.Add(v); } }
    /// <summary>
    /// While the pedal is down, a released key is only marked Held. Pedal(false) then releases it
    /// at its current frame.
    /// </summary>
    public void NoteOff(int note) { lock (voices) foreach (Voice v in voices.Where(v => v.Note == note && v.Released < 0)) if (pedal) v.Held = true; else v.Released = v.Frame; }
    public void Pedal(bool down) { lock (voices) { pedal = down; if (!down) foreach (Voice v in voices.Where(v => v.Held && v.Released < 0)) { v.Released = v.Frame; v.Held = false; } } }
    public void Silence() { lock (voices) { voices.Clear(); pedal = false; } }
    /// <summary>
    /// Frame counts output frames, so note 69 plays at 440 Hz and note 81 at 880 Hz. Attack and
    /// release are linear ramps: 0.08 s and 0.12 s for Aurora Pad, otherwise 0.008 s and 0.025 s.
    /// Tones scale by velocity/127 × 0.18, so velocity 127 gives 0.18. Overtones at or above 21600
    /// Hz are left out. A voice is removed 6000 frames after release, after 600 seconds, or once it
    /// passes the end of its drum buffer.
    /// </summary>
    public int Read(float[] buffer, int offset, int count) { Array.Clear(buffer, offset, count); lock (voices) for (int i = 0; i < count; i += 2) { double sum = 0; foreach (Voice v in voices) { double t = v.Frame / 48000d, f = 440 * Math.Pow(2, (v.Note - 69) / 12.0), w = 2 * Math.PI * f * t, env = Math.Min(1, t / (Instrument == "Aurora Pad" ? .08 : .008)); if (v.Released >= 0) env *= Math.Max(0, 1 - (v.Frame - v.Released) / (48000d * (Instrument == "Aurora Pad" ? .12 : .025))); double source = v.Drum != null ? (v.Frame < v.Drum.Length ? v.Drum[(int)v.Frame] : 0) : Instrument switch { "Sub Bass" => Math.Sin(w) * .85 + Math.Sin(w * 2) * .15, "Aurora Pad" => Math.Sin(w) * .55 + Math.Sin(w * 1.002) * .25 + Math.Sin(w * 2) * .2, "Pulse Lead" => Math.Sin(w) * .75 + (f * 3 < 48000 * .45 ? Math.Sin(w * 3) * .2 : 0), _ => Math.Sin(w) * Math.Exp(-t*2)+(f*2<48000*.45?Math.Sin(w*2)*.2*Math.Exp(-t*5):0) }; sum += source * env * (v.Drum != null ? 1 : v.Velocity / 127.0 * .18); v.Frame++; } float o = (float)Math.Clamp(sum, -.95, .95); buffer[offset + i] = o; if (i + 1 < count) buffer[offset + i + 1] = o; voices.RemoveAll(v => v.Frame > 48000L * 600 || (v.Released >= 0 && v.Frame - v.Released > 6000) || (v.Drum != null && v.Frame >= v.Drum.Length)); } return count; }
    private sealed class Voice
    {
        /// <summary>
        /// Released stays -1 while the note is still held. Otherwise it holds the frame at which
        /// the fade began.
        /// </summary>
        public int Note, Velocity; public bool Held; public long Frame, Released = -1; public float[]? Drum;
    }
}
