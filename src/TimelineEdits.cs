/*
 * Applies one named clip command to a session's track list, clipboard or loop range. Local helpers
 * demand a selected clip, a cut point inside it, or a copy with a new id. The result is false for
 * copy, for a paste with an empty clipboard, and for a delete whose clip was not in the list.
 * Unknown commands throw.
 */
namespace Valvalin;

/// <summary>
/// The timeline's clip commands on a session: split, cut, copy, duplicate, delete, trims, fades,
/// lanes, takes, loop points and paste. Returns true when the session changed.
/// </summary>
public static class TimelineEdits
{
    public static bool Apply(Session session, string command, AudioTrack? clip, double time, string lane, ref AudioTrack? clipboard)
    {
        AudioTrack Clip() => clip ?? throw new InvalidOperationException("Select a clip first.");
        // Converts timeline time to clip-relative seconds and keeps 20 ms clear of each edge. For
        // a clip at 10 s lasting 4 s, times from 10.02 to 13.98 pass, and NaN or infinity fails.
        double Inside() { double local = time - Clip().Position; if (!double.IsFinite(local) || local < .02 || local > clip!.Duration - .02) throw new InvalidOperationException("Choose a point inside the clip, at least 20 ms from either edge."); return local; }
        // The copy gets its source's LaneKey as its LaneId and a new id, so it never shares an id
        // with the original.
        AudioTrack Fresh(AudioTrack source) { var copy = ClipEdits.Copy(source); copy.LaneId = source.LaneKey; copy.Id = Guid.NewGuid().ToString("N"); return copy; }
        switch (command)
        {
            case "split": session.Tracks.Insert(session.Tracks.IndexOf(Clip()) + 1, ClipEdits.Split(clip!, time)); return true;
            case "copy": clipboard = ClipEdits.Copy(Clip()); return false;
            case "cut": clipboard = ClipEdits.Copy(Clip()); session.Tracks.Remove(clip!); return true;
            case "delete": return session.Tracks.Remove(Clip());
            case "duplicate": { var copy = Fresh(Clip()); copy.Position = clip!.Position + clip.Duration; session.Tracks.Insert(session.Tracks.IndexOf(clip) + 1, copy); return true; }
            case "trim-start":
            {
                double local = Inside();
                clip!.GainAutomation = Automation.Slice(clip.GainAutomation, local, clip.Duration, clip.Gain); clip.PanAutomation = Automation.Slice(clip.PanAutomation, local, clip.Duration, clip.Pan);
                // SourceIn advances by the same offset the start moves. Cutting 1.5 s into a clip
                // at 10 s sets Position to 11.5 and raises SourceIn by 1.5, so the remaining audio
                // stays where it was on the timeline.
                clip.SourceIn += local; clip.Position = time; return true;
            }
            case "trim-end":
            {
                double local = Inside();
                clip!.GainAutomation = Automation.Slice(clip.GainAutomation, 0, local, clip.Gain); clip.PanAutomation = Automation.Slice(clip.PanAutomation, 0, local, clip.Pan);
                // The position is unchanged; only the source end moves to local seconds after
                // SourceIn.
                clip.SourceOut = clip.SourceIn + local; return true;
            }
            case "fade": Clip().FadeSeconds = .01; return true;
            case "unfade": Clip().FadeSeconds = 0; return true;
            case "new-lane": Clip().LaneId = Guid.NewGuid().ToString("N"); return true;
            case "take":
                // The chosen take plays; the other takes on its lane that overlap it fall silent but stay.
                foreach (var other in session.Tracks.Where(t => t != Clip() && t.LaneKey == clip!.LaneKey && t.Position < clip.Position + clip.Duration && clip.Position < t.Position + t.Duration)) other.TakeActive = false;
                clip!.TakeActive = true; return true;
            case "loop-start": if (time >= session.LoopEnd) throw new InvalidOperationException("Set the loop start before the loop end."); session.LoopStart = time; return true;
            case "loop-end": if (time <= session.LoopStart) throw new InvalidOperationException("Set the loop end after the loop start."); session.LoopEnd = time; return true;
            case "paste":
            {
                if (clipboard == null) return false;
                // A negative time clamps to 0, and an empty lane string puts the copy on a lane of
                // its own. Each paste of the same clipboard gets a fresh id.
                var copy = Fresh(clipboard); copy.Position = Math.Max(0, time); copy.LaneId = lane != "" ? lane : Guid.NewGuid().ToString("N");
                session.Tracks.Add(copy); return true;
            }
            default: throw new ArgumentException("Unknown clip command: " + command);
        }
    }
}
