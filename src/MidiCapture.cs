/*
 * Records timed MIDI note and sustain-pedal events into a MidiPattern measured in beats. Input and
 * Pedal keep sounding notes in active, keyed by channel and note, and Finish moves a note to the
 * finished list when it ends. Stop closes every note still open and returns a copy. Begin must be
 * called first, because Input ignores events until recording is set. Every state change happens
 * under a lock on active.
 */
namespace Valvalin;

public sealed class MidiCapture
{
    readonly double bpm;
    bool recording;
    /// <summary>
    /// Holds the start beat and velocity of each open note, and whether its note-off arrived while
    /// the pedal was down.
    /// </summary>
    readonly Dictionary<(int Channel,int Note),(double Start,int Velocity,bool Held)> active=new();
    readonly bool[] sustain=new bool[16];
    readonly List<MidiNote> notes=new();
    public MidiCapture(double tempo)
    {
        if (!double.IsFinite(tempo) || tempo is < 20 or > 400) throw new ArgumentException("Invalid MIDI tempo.");
        bpm=tempo;
    }
    public void Begin()
    {
        lock(active) { notes.Clear(); active.Clear(); Array.Clear(sustain); recording=true; }
    }
    public void Input(double seconds,int channel,int note,int velocity,bool on)
    {
        if (!double.IsFinite(seconds) || seconds < 0 || channel is < 0 or > 15 || note is < 0 or > 127 || velocity is < 0 or > 127) return;
        lock(active)
        {
            if (!recording) return;
            // Seconds become beats at the fixed tempo: at 120 BPM, 1.5 s gives 1.5×120/60 = 3
            // beats, clamped to 0–1024.
            var beat=Math.Clamp(seconds*bpm/60,0,1024);
            var key=(channel,note);
            // A note-on with velocity 0 counts as a note-off. A repeated note-on first ends the
            // note already sounding, and new notes are dropped once finished plus open notes reach
            // 4096.
            if (on && velocity>0) { Finish(key,beat); if(notes.Count+active.Count<4096) active[key]=(beat,velocity,false); }
            else if (active.TryGetValue(key,out var held)) { if (sustain[channel]) active[key]=held with{Held=true}; else Finish(key,beat); }
        }
    }
    public void Pedal(double seconds,int channel,bool down)
    {
        if (channel<0 || channel>15 || !double.IsFinite(seconds)) return;
        lock(active)
        {
            sustain[channel]=down;
            // Releasing the pedal ends only the Held notes on this channel; notes whose key is
            // still down stay open.
            if (!down)
                foreach (var held in active.Where(pair=>pair.Key.Channel==channel && pair.Value.Held).Select(pair=>pair.Key).ToArray())
                    Finish(held,Math.Clamp(seconds*bpm/60,0,1024));
        }
    }
    void Finish((int,int) key,double end)
    {
        // A note starting at the 1024 clamp is discarded; otherwise its length is at least 0.01
        // beat and never runs past beat 1024.
        if (!active.Remove(key,out var start) || start.Start>=1024 || notes.Count>=4096) return;
        notes.Add(new(){Beat=start.Start,Length=Math.Clamp(end-start.Start,.01,1024-start.Start),Note=key.Item2,Velocity=start.Velocity});
    }
    public MidiPattern Stop(double seconds,string instrument)
    {
        lock(active)
        {
            foreach (var key in active.Keys.ToArray()) Finish(key,Math.Clamp(seconds*bpm/60,0,1024));
            recording=false;
            var result=new MidiPattern{Instrument=instrument,Notes=notes.Select(n=>new MidiNote{Beat=n.Beat,Length=n.Length,Note=n.Note,Velocity=n.Velocity}).ToList()};
            // Rounds the last note end up to whole 4-beat bars: an end at 9.5 gives ceil(9.5/4)×4
            // = 12, and an empty take gives 4.
            result.Beats=Math.Clamp(Math.Ceiling(result.Notes.Select(n=>n.Beat+n.Length).DefaultIfEmpty(4).Max()/4)*4,4,1024);
            result.Validate();
            return result;
        }
    }
}
