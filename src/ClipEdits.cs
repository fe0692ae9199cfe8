/*
 * Editing helpers for clips: Copy deep-clones through a JSON round trip, and Split cuts one clip
 * at a timeline time, trimming the original in place and returning the new right half.
 */
using System.Text.Json;

namespace Valvalin;

public static class ClipEdits
{
    public static AudioTrack Copy(AudioTrack clip)
        => JsonSerializer.Deserialize<AudioTrack>(JsonSerializer.Serialize(clip))!;

    public static AudioTrack Split(AudioTrack clip, double seconds)
    {
        // Offset into the clip: Position 10 split at 11.5 gives 1.5, so the right part starts at
        // SourceIn + 1.5 and the original ends there. The right part's automation is sliced before
        // the original's is replaced.
        double local = seconds - clip.Position;
        if (!double.IsFinite(local) || local < .02 || local > clip.Duration - .02)
            throw new InvalidOperationException("Split inside the clip, at least 20 ms from either edge.");
        AudioTrack right = Copy(clip);
        right.Id = Guid.NewGuid().ToString("N"); right.Position = seconds; right.SourceIn = clip.SourceIn + local;
        right.GainAutomation = Automation.Slice(clip.GainAutomation, local, clip.Duration, clip.Gain);
        right.PanAutomation = Automation.Slice(clip.PanAutomation, local, clip.Duration, clip.Pan);
        clip.GainAutomation = Automation.Slice(clip.GainAutomation, 0, local, clip.Gain);
        clip.PanAutomation = Automation.Slice(clip.PanAutomation, 0, local, clip.Pan);
        clip.SourceOut = right.SourceIn; right.Name = clip.Name + " · split"; return right;
    }
}
