/*
 * Retimes audio so its beats land on a session's tempo map. Anchors pair a source time with a
 * target beat, and Render stretches each region between neighbouring anchors to the frame count
 * the target map gives it, then splices the regions end to end. FitInstrument builds anchors from
 * one constant source tempo. Retempo builds them from the union of old and new tempo lines on a
 * cloned session, then moves clips, automation, markers and loop points through the same
 * old-time-to-new-time mapping.
 */
using NAudio.Wave;
using System.IO;

namespace Valvalin;

/// <summary>Beat-locked retiming. Tempo lines inside a clip become warp anchors, and each region between anchors is stretched to between half and double its duration.</summary>
public static class BeatWarp
{
    public static void FitInstrument(string file, double renderedBpm, double position, Session session)
    {
        // Nothing to change when the session has one constant tempo equal to the tempo the file
        // was rendered at.
        if (session.TempoMap.Count == 0 && Math.Abs(renderedBpm - session.Bpm) < 0.001) return;
        AudioTrack clip = new() { File = file }; AudioFiles.Inspect(clip); ClipAudio source = ClipAudio.Load(clip, 600); double start = SongTempo.Beat(session, position);
        ClipAudio result = Render(source, Uniform(source, renderedBpm, start, session), start, session);
        string replacement = file + ".fitted.wav";
        // The fitted audio is written to a sibling file, then moved over the original with
        // overwrite; the finally block deletes the sibling only if writing or moving left it
        // behind.
        try { result.Write(replacement); File.Move(replacement, file, true); }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
    public static ClipAudio Render(ClipAudio source, IReadOnlyList<WarpAnchor> anchors, double startBeat, Session target, CancellationToken cancel = default)
    {
        // Anchors must start at (0 s, beat 0) and end within 10 ms of the clip's length, so the
        // regions cover the whole clip; 2 to 512 anchors give 1 to 511 regions.
        if (source.Seconds > 600 || anchors.Count is < 2 or > 512 || Math.Abs(anchors[0].SourceSeconds) > 0.0001 || Math.Abs(anchors[0].TargetBeat) > 0.0001 || Math.Abs(anchors[^1].SourceSeconds - source.Seconds) > 0.01) throw new InvalidDataException("Warp needs ordered endpoints covering a clip up to ten minutes.");
        for (int i = 1; i < anchors.Count; i++) {
            if (!double.IsFinite(anchors[i].SourceSeconds) || !double.IsFinite(anchors[i].TargetBeat) || anchors[i].SourceSeconds <= anchors[i - 1].SourceSeconds || anchors[i].TargetBeat <= anchors[i - 1].TargetBeat) throw new InvalidDataException("Warp source times and target beats must increase.");
        }
        // Output length comes from the target map, not the source: the time from the start beat to
        // the start plus the last anchor's beat.
        double clipStart = SongTempo.Seconds(target, startBeat), renderedSeconds = SongTempo.Seconds(target, startBeat + anchors[^1].TargetBeat) - clipStart;
        if (renderedSeconds <= 0 || renderedSeconds > 600) throw new InvalidDataException("Keep the fitted audio within ten minutes.");
        int renderedFrames = checked((int)Math.Round(renderedSeconds * source.Rate)); float[] destination = new float[checked(renderedFrames * source.Channels)];
        for (int i = 1; i < anchors.Count; i++) {
            cancel.ThrowIfCancellationRequested();
            // Neighbouring regions round their shared anchor identically, so one region's end
            // frame is the next region's start and they neither overlap nor leave gaps; only the
            // outer ends are clamped to the buffer sizes.
            int sourceStart = (int)Math.Round(anchors[i - 1].SourceSeconds * source.Rate), sourceEnd = Math.Min(source.Frames, (int)Math.Round(anchors[i].SourceSeconds * source.Rate));
            int targetStart = (int)Math.Round((SongTempo.Seconds(target, startBeat + anchors[i - 1].TargetBeat) - clipStart) * source.Rate), targetEnd = Math.Min(renderedFrames, (int)Math.Round((SongTempo.Seconds(target, startBeat + anchors[i].TargetBeat) - clipStart) * source.Rate));
            if (sourceEnd - sourceStart < 32 || targetEnd <= targetStart) throw new InvalidDataException("Warp anchors are too close together.");
            // Example at 44100 Hz: source 1.0–1.5 s is 22050 frames; if the target beats span 0.6
            // s (26460 frames), the ratio is 1.2, within the half-to-double range.
            double ratio = (targetEnd - targetStart) / (double)(sourceEnd - sourceStart);
            if (ratio is < 0.5 or > 2) throw new InvalidDataException("Each warp region supports half to double duration. Use a closer tempo or fewer markers.");
            float[] segment = new float[(sourceEnd - sourceStart) * source.Channels];
            Array.Copy(source.Samples, sourceStart * source.Channels, segment, 0, segment.Length);
            ClipAudio stretched = VocalTiming.Stretch(new ClipAudio(segment, source.Rate, source.Channels), targetEnd - targetStart);
            Array.Copy(stretched.Samples, 0, destination, targetStart * source.Channels, stretched.Samples.Length);
        }
        return new(destination, source.Rate, source.Channels);
    }
    public static List<WarpAnchor> Uniform(ClipAudio source, double originalBpm, double startBeat, Session target)
    {
        if (!double.IsFinite(originalBpm) || originalBpm is < 20 or > 400) throw new InvalidDataException("Enter the source beat tempo from 20 to 400 BPM.");
        // With a constant source tempo, length gives the beat count: an 8 s clip at 120 BPM spans
        // 16 beats.
        double beats = source.Seconds * originalBpm / 60, end = startBeat + beats;
        // A tempo line at session beat B becomes target beat B − startBeat at source time (B −
        // startBeat) × 60 / originalBpm; from start beat 4 at 120 BPM, a line at beat 12 becomes
        // (4 s, beat 8).
        List<WarpAnchor> anchors = [new(0, 0)];
        // Only tempo lines inside the clip become anchors, because the two endpoints are added
        // separately and equal anchors would fail validation.
        anchors.AddRange(target.TempoMap.Where(p => p.Beat > startBeat && p.Beat < end).Select(line => new WarpAnchor((line.Beat - startBeat) * 60 / originalBpm, line.Beat - startBeat)).Where(a => Inside(source, a.SourceSeconds)));
        anchors.Add(new(source.Seconds, beats));
        return anchors;
    }
    /// <summary>
    /// A tempo line closer to a clip's edge than the smallest region (32 frames) is that edge: a
    /// clip whose length was rounded to whole frames ends a fraction of a frame past its last beat.
    /// </summary>
    static bool Inside(ClipAudio source, double seconds) => seconds * source.Rate >= 32 && (source.Seconds - seconds) * source.Rate >= 32;
    public static Session Retempo(Session original, List<TempoPoint> map, string folder, bool align, CancellationToken cancel = default)
    {
        SongTempo.Validate(map); Session copy = ProjectStore.Clone(original); copy.TempoMap = [.. map];
        if (!align) return copy;
        // Keeps a time's beat: the beat under the old map, read back as seconds under the new one.
        double OldToNew(double time) => SongTempo.Seconds(copy, SongTempo.Beat(original, time));
        foreach (AudioTrack clip in copy.Tracks) {
            cancel.ThrowIfCancellationRequested(); double oldPosition = clip.Position, newPosition = OldToNew(oldPosition), firstBeat = SongTempo.Beat(original, oldPosition), lastBeat = SongTempo.Beat(original, oldPosition + clip.Duration);
            ClipAudio source = ClipAudio.Load(clip, 600); List<WarpAnchor> anchors = [new(0, 0)];
            // Lines from both maps inside the clip become anchors, de-duplicated and sorted; each
            // pairs its old time offset into the clip with its beat offset from the clip's first
            // beat. Render then uses the copy, so region lengths follow the new map.
            anchors.AddRange(original.TempoMap.Select(p => p.Beat).Concat(map.Select(p => p.Beat)).Where(b => b > firstBeat && b < lastBeat).Distinct().Order().Select(beat => new WarpAnchor(SongTempo.Seconds(original, beat) - oldPosition, beat - firstBeat)).Where(a => Inside(source, a.SourceSeconds)));
            anchors.Add(new(source.Seconds, lastBeat - firstBeat));
            ClipAudio rendered = Render(source, anchors, firstBeat, copy, cancel); string file = Path.Combine(folder, "Tempo-" + Guid.NewGuid().ToString("N") + ".wav"); rendered.Write(file);
            Retain(clip); clip.File = file; clip.Position = newPosition; clip.SourceIn = 0; clip.SourceOut = rendered.Seconds;
            // Automation times are clip-relative, so each becomes an absolute old time, is mapped,
            // and is made relative to the new position again.
            clip.GainAutomation = clip.GainAutomation.Select(p => p with { Seconds = OldToNew(oldPosition + p.Seconds) - newPosition }).ToList();
            clip.PanAutomation = clip.PanAutomation.Select(p => p with { Seconds = OldToNew(oldPosition + p.Seconds) - newPosition }).ToList();
            foreach (LivePluginSlot slot in clip.Plugins.Slots) foreach (uint parameter in slot.Automation.Keys.ToArray()) slot.Automation[parameter] = slot.Automation[parameter].Select(p => p with { Seconds = OldToNew(oldPosition + p.Seconds) - newPosition }).ToList();
            AudioFiles.Inspect(clip);
        }
        foreach (SessionMarker marker in copy.Markers) marker.Seconds = OldToNew(marker.Seconds);
        copy.LoopStart = OldToNew(copy.LoopStart); copy.LoopEnd = OldToNew(copy.LoopEnd); return copy;
    }
    public static void Retain(AudioTrack clip)
    {
        // The current and pre-render files, where set, are added once each, compared
        // case-insensitively; File A and OriginalFile B with nothing retained give [A, B].
        foreach (string file in new[] { clip.File, clip.OriginalFile }.Where(f => !string.IsNullOrWhiteSpace(f))) {
            if (!clip.RetainedFiles.Contains(file, StringComparer.OrdinalIgnoreCase)) { if (clip.RetainedFiles.Count >= 8) throw new InvalidOperationException("This clip already retains eight source versions. Save a project copy before more destructive renders."); clip.RetainedFiles.Add(file); }
        }
        // Clearing the original-file link and pitch processing makes the rendered file the clip's
        // new baseline.
        clip.OriginalFile = ""; clip.OriginalSourceIn = clip.OriginalSourceOut = 0; clip.PitchProcessing = null;
    }
}
