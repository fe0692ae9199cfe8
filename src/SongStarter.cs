/*
 * Generates a new session from a style, tempo and key by laying out six sections, writing chord,
 * bass and drum MIDI patterns for each, rendering every pattern to its own WAV in folder and
 * adding them as tracks on three lanes. Each section's tracks start at its marker time.
 */
namespace Valvalin;

public static class SongStarter
{
    public static readonly string[] Styles = ["Vocal / mellow beat", "EDM / midnight lights", "Hip-hop / late night", "Ambient / wide horizon"];
    public static Session Create(string style, string folder, double bpm = 120, int root = 0, bool minor = true, CancellationToken cancellation = default)
    {
        // root is a pitch class from 0 to 11 indexing MusicAnalysis.Notes; tempo must be finite
        // and from 60 to 180.
        if (!Styles.Contains(style) || !double.IsFinite(bpm) || bpm is < 60 or > 180 || root is < 0 or > 11) throw new ArgumentException("Choose a supported song style, key and tempo.");
        Directory.CreateDirectory(folder);
        var session = new Session { Name = style.Split('/')[0].Trim() + " session", Bpm = bpm, Key = MusicAnalysis.Notes[root] + (minor ? " minor" : " major") };
        double position = 0;
        string drums = Guid.NewGuid().ToString("N"), harmony = Guid.NewGuid().ToString("N"), bass = Guid.NewGuid().ToString("N");
        // Progressions are degrees into scale below: minor 0, 5, 3, 6 gives i, VI, iv, VII; major
        // 0, 4, 5, 3 gives I, V, vi, IV.
        int[] progression = minor ? [0, 5, 3, 6] : [0, 4, 5, 3];
        int[] scale = minor ? [0, 2, 3, 5, 7, 8, 10] : [0, 2, 4, 5, 7, 9, 11];
        foreach (var (name, bars) in new[] { ("Intro", 4), ("Verse", 8), ("Chorus", 8), ("Verse 2", 8), ("Chorus 2", 8), ("Outro", 4) })
        {
            // position counts bars and each bar is 4 beats, so seconds are bars × 240 / bpm; at
            // 120 BPM the Verse after the 4-bar Intro starts at 8 s.
            cancellation.ThrowIfCancellationRequested(); double start = position * 240 / bpm; session.Markers.Add(new SessionMarker { Name = name, Seconds = start });
            bool chorus = name.StartsWith("Chorus");
            var chords = new MidiPattern { Instrument = style.StartsWith("Ambient") ? "Aurora Pad" : "Glass Keys", Beats = bars * 4 };
            var sub = new MidiPattern { Instrument = "Sub Bass", Beats = bars * 4 };
            var kit = new MidiPattern { Instrument = "VALVALIN Drums", Beats = bars * 4 };
            for (int bar = 0; bar < bars; bar++)
            {
                int degree = progression[bar % 4]; int bassNote = 48 + root + scale[degree];
                foreach (int offset in new[] { 0, 2, 4 })
                {
                    // Degrees 0, 2 and 4 stack a triad; past the seventh degree the note wraps up
                    // an octave, so minor degree 6 plus 2 is 8, giving scale[1] + 12 = 14
                    // semitones above the root.
                    int d = degree + offset; int extension = d / 7; int note = 48 + root + scale[d % 7] + 12 * extension;
                    chords.Notes.Add(new MidiNote { Beat = bar * 4, Length = 3.7, Note = note, Velocity = chorus ? 80 : 62 });
                }
                sub.Notes.Add(new MidiNote { Beat = bar * 4, Length = 3.65, Note = bassNote - 12, Velocity = 82 });
                if (!style.StartsWith("Ambient")) foreach (double hitBeat in style.StartsWith("EDM")
                  ? new[] { 0, 1d, 2d, 3 }
                  : new[] { 0, 1.75d, 2.5d })
                        kit.Notes.Add(new MidiNote { Beat = bar * 4 + hitBeat, Length = .2, Note = 36, Velocity = 100 });
                if (!style.StartsWith("Ambient")) foreach (double snareBeat in new[] { 1d, 3d })
                        kit.Notes.Add(new MidiNote { Beat = bar * 4 + snareBeat, Length = .2, Note = 38, Velocity = 92 });
                // Hats fall every quarter beat in choruses and every half beat elsewhere;
                // (int)(hatBeat * 4) even makes on-beat and half-beat hits loud and the quarters
                // between them soft.
                if (!style.StartsWith("Ambient")) for (double hatBeat = 0; hatBeat < 4; hatBeat += chorus ? .25 : .5) kit.Notes.Add(new MidiNote { Beat = bar * 4 + hatBeat, Length = .12, Note = 42, Velocity = (int)(hatBeat * 4) % 2 == 0 ? 75 : 52 });
            }
            // Bass is left out of Intro and Outro; Ambient kits stay empty, so add skips them.
            add(chords, harmony, "Harmony", "#AD99FF", chorus ? .4f : .3f); if (name != "Intro" && name != "Outro") add(sub, bass, "Bass", "#F5B485", .45f); add(kit, drums, "Original drums", "#5FF3DB", .6f);
            position += bars;

            void add(MidiPattern pattern, string lane, string title, string color, float gain)
            {
                if (pattern.Notes.Count == 0) return;
                cancellation.ThrowIfCancellationRequested(); string file = Path.Combine(folder, "Starter-" + Guid.NewGuid().ToString("N") + ".wav"); MidiStudio.Render(pattern, bpm, file);
                var track = new AudioTrack { File = file, Name = title + " / " + name, LaneId = lane, Position = start, Midi = pattern, Color = color, Gain = gain }; AudioFiles.Inspect(track); session.Tracks.Add(track);
            }
        }
        // The loop spans the first eight bars, the Intro plus half the first Verse.
        session.LoopEnd = 8 * 240 / bpm;
        return session;
    }
}
