/*
 * Scores recorded takes and derives session edits from those scores. Assess measures peak,
 * clipping, noise floor and silence, and measures pitch error when the session key names a note;
 * it returns an overall score, a score per ten 100 ms windows, and timed cues. Group collects the
 * takes that share a take group or overlap on one lane. Strongest and SuggestComp use the stored
 * reports on a cloned session to activate the best take or to build one-second comp regions.
 * OrganizePhrases splits one clip at its detected phrases, and Rendered repoints a clip at a newly
 * written file.
 */
namespace Valvalin;

/// <summary>
/// Immutable result of optional on-device, musical-meaning take analysis.
/// Every value is explanatory; none of it is a quality judgment that must replace human taste.
/// </summary>
public sealed record TakeAssessment(string Id, string Name, double Score, double PeakDb,
    double NoiseFloorDb, double ClippedPercent, double SilencePercent,
    double? MeanPitchErrorCents, List<AudioRegion> Phrases, List<double> WindowScores,
    List<ProducerCue>? Cues = null);

/// <summary>Explainable producer tooling. It never mixes material unless a comp/organization edit is requested.</summary>
public static class SessionProducer
{
    public static TakeAssessment Assess(AudioTrack track, Session session, CancellationToken cancellation = default)
    {
        List<ProducerCue> cues = [];
        var clip = ClipAudio.Load(track, 600);
        var mono = clip.Mono();
        // Windows of a tenth of a second of mono samples, such as 4800 at 48000 Hz; Max guards
        // rates below 10.
        int window = Math.Max(1, clip.Rate / 10);
        var rmsValues = new List<double>();
        long clipped = 0;
        double peak = 0;
        for (int i = 0; i < clip.Samples.Length; i++)
        {
            double a = Math.Abs(clip.Samples[i]);
            peak = Math.Max(peak, a);
            if (a >= 0.999)
            {
                clipped++;
                // Integer division by channels turns an interleaved index into a frame first, so
                // index 96000 in stereo at 48000 Hz gives 1.0 s.
                double seconds = i / clip.Channels / (double)clip.Rate;
                // Cues are capped at 32, and a new clipping cue must come more than half a second
                // after the previous one.
                if (cues.Count < 32 && (cues.Count == 0 || seconds - cues[^1].Seconds > .5)) cues.Add(new ProducerCue(seconds, "Clipping review"));
            }
        }
        for (int i = 0; i < mono.Length; i += window)
        {
            cancellation.ThrowIfCancellationRequested();
            double s = 0;
            int end = Math.Min(mono.Length, i + window);
            for (int j = i; j < end; j++) s += mono[j] * mono[j];
            rmsValues.Add(Math.Sqrt(s / Math.Max(1, end - i)));
        }
        var rms = rmsValues.Order().ToArray();
        // The noise floor is the 10th-percentile window RMS; with 50 windows it is sorted entry 5.
        var noise = MusicAnalysis.Db(rms.Length == 0 ? 0 : rms[Math.Min(rms.Length - 1, rms.Length / 10)]);
        var clippedPercent = 100.0 * clipped / Math.Max(1, clip.Samples.Length);
        // A window counts as silent below an RMS of 10^-2.25, about 0.0056.
        var silence = 100.0 * rmsValues.Count(v => v < Math.Pow(10, -2.25)) / Math.Max(1, rmsValues.Count);
        var cents = new List<double>();
        var names = (session.Key ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The key's first word is matched case-insensitively against MusicAnalysis.Notes. An empty
        // or unmatched key leaves -1, which skips the pitch pass.
        int rootIndex = names.Length == 0 ? -1 : Array.FindIndex(MusicAnalysis.Notes, n => n.Equals(names[0], StringComparison.OrdinalIgnoreCase));
        var settings = new PitchSettings(Math.Max(0, rootIndex), (session.Key ?? "").Contains("minor", StringComparison.OrdinalIgnoreCase) ? "Minor" : "Major", .75, 40, 0, 0, false, 0);
        if (rootIndex >= 0)
            for (int i = 0; i + clip.Rate * .08 < mono.Length; i += clip.Rate / 4)
            {
                cancellation.ThrowIfCancellationRequested();
                var p = MusicAnalysis.DetectPitch(mono, clip.Rate, i, (int)(clip.Rate * .08));
                if (p.Hertz > 0 && p.Confidence > .8)
                {
                    // Converts hertz to a MIDI note number: 440 Hz gives 69 and 880 Hz gives 81.
                    double midi = 69 + 12 * Math.Log2(p.Hertz / 440);
                    // The distance to the nearest scale note, in cents; 69.4 against 69 gives 40,
                    // which is over 35 and adds a cue.
                    double error = Math.Abs(midi - ValvalinPitchEngine.NearestNote(midi, settings)) * 100;
                    cents.Add(error);
                    if (error > 35 && cues.Count < 32) cues.Add(new ProducerCue(i / (double)clip.Rate, "Pitch review · " + error.ToString("0") + " cents from scale"));
                }
            }
        // The mean error divided by five, capped at 15; a 40-cent mean costs 8 points.
        var pitchPenalty = cents.Count == 0 ? 0 : Math.Min(15, cents.Average() / 5);
        // A noise floor of -55 or lower costs nothing, -35 costs 5, and the cost caps at 12.
        var noisePenalty = Math.Clamp((noise + 55) * .25, 0, 12);
        var windows = new List<double>();
        // Each group of ten windows covers about one second, so SuggestComp can index these scores
        // by whole seconds into the take.
        for (int i = 0; i < rmsValues.Count; i += 10)
        {
            var part = rmsValues.Skip(i).Take(10).ToArray();
            double silencePart = 100.0 * part.Count(v => v < Math.Pow(10, -2.25)) / Math.Max(1, part.Length);
            // Only silence is measured per segment; the clipping, noise and pitch penalties are
            // whole-take values.
            windows.Add(Math.Clamp(100 - Math.Min(65, clippedPercent * 30) - silencePart * .3 - noisePenalty - pitchPenalty, 0, 100));
        }
        // For example, 1% clipping, 20% silence, a noise penalty of 5 and a pitch penalty of 8
        // give 100-30-6-5-8 = 51.
        return new TakeAssessment(track.Id, track.Name, Math.Clamp(100 - Math.Min(65, clippedPercent * 30) - silence * .3 - noisePenalty - pitchPenalty, 0, 100),
            MusicAnalysis.Db(peak), noise, clippedPercent, silence, cents.Count == 0 ? null : cents.Average(), MusicAnalysis.FindPhrases(mono, clip.Rate, -45, .3, .06), windows, cues);
    }

    public static List<AudioTrack> Group(Session session, string selected)
    {
        var track = session.Tracks.Single(t => t.Id == selected);
        // A non-empty TakeGroup selects every track in that group. Otherwise the code selects
        // tracks on the same lane whose spans overlap the selected one.
        var group = session.Tracks.Where(t => track.TakeGroup != "" ? t.TakeGroup == track.TakeGroup : t.LaneKey == track.LaneKey && t.Position < track.Position + track.Duration && t.Position + t.Duration > track.Position).ToList();
        if (group.Count < 2) throw new InvalidOperationException("Select a lane with overlapping/grouped takes to compare performances.");
        return group;
    }

    public static Session Strongest(Session source, string selected, IReadOnlyList<TakeAssessment> reports)
    {
        // Group runs on the clone, so the TakeActive changes land on the returned copy.
        var session = ProjectStore.Clone(source);
        var group = Group(session, selected);
        var ids = group.Select(t => t.Id).ToHashSet();
        // The highest-scoring report among the group's takes wins; on a tie, the earlier report
        // wins.
        var best = reports.Where(r => ids.Contains(r.Id)).OrderByDescending(r => r.Score).FirstOrDefault()
            ?? throw new InvalidOperationException("Analyze these takes first.");
        foreach (var take in group) take.TakeActive = take.Id == best.Id;
        return session;
    }

    public static Session SuggestComp(Session source, string selected, IReadOnlyList<TakeAssessment> reports)
    {
        var session = ProjectStore.Clone(source);
        var group = Group(session, selected);
        // ToDictionary throws if two reports share an Id.
        var map = reports.ToDictionary(r => r.Id);
        if (group.Any(t => !map.ContainsKey(t.Id))) throw new InvalidOperationException("Analyze all takes in the selected group first.");
        double from = group.Min(t => t.Position), to = group.Max(t => t.Position + t.Duration);
        var regions = new List<CompRegion>();
        // Walks one-second slices from the earliest start to the latest end; the last slice is cut
        // at the end.
        for (double at = from; at < to; at += 1)
        {
            double start = at, end = Math.Min(to, start + 1);
            // Only takes that cover the whole slice are candidates; the index within the group
            // becomes CompRegion.Take.
            var options = group.Select((t, i) => (t, i)).Where(t => t.t.Position <= start && t.t.Position + t.t.Duration >= end).ToArray();
            // A slice with no covering take adds no region, which leaves a gap.
            if (options.Length != 0)
            {
                // For a take at 10 s, the slice at 12.5 s reads WindowScores[2]. Past the end of
                // that list, the overall Score is used instead.
                var best = options.OrderByDescending(t => { var r = map[t.t.Id]; int w = (int)Math.Max(0, start - t.t.Position); return w < r.WindowScores.Count ? r.WindowScores[w] : r.Score; }).First();
                // Adjacent slices won by the same take extend one region instead of adding
                // another.
                if (regions.Count > 0 && regions[^1].Take == best.i && Math.Abs(regions[^1].End - start) < .001) regions[^1] = regions[^1] with { End = end };
                else regions.Add(new CompRegion(best.i, start, end));
                if (regions.Count > 256) throw new InvalidOperationException("Use a shorter take group for automatic comp suggestions.");
            }
        }
        var suggested = TakeComping.Build(group, regions);
        foreach (var take in group) take.TakeActive = false;
        session.Tracks.AddRange(suggested);
        if (session.Tracks.Count > 512) throw new InvalidOperationException("The suggested comp exceeds the project clip limit.");
        return session;
    }

    public static Session OrganizePhrases(Session source, string selected, TakeAssessment assessment)
    {
        if (assessment.Phrases.Count == 0) throw new InvalidOperationException("No clear phrases found; your original clip stays intact.");
        var session = ProjectStore.Clone(source);
        var original = session.Tracks.Single(t => t.Id == selected);
        // The phrase clips are inserted at the original's index, so they keep its place in track
        // order.
        int index = session.Tracks.IndexOf(original);
        session.Tracks.RemoveAt(index);
        int n = 0;
        foreach (var region in assessment.Phrases)
        {
            var clip = ClipEdits.Copy(original);
            clip.Id = Guid.NewGuid().ToString("N");
            clip.Name = original.Name + " / phrase " + ++n;
            // Phrase times are relative to the clip. A phrase at 2.0-3.5 s in a clip at 10 s with
            // SourceIn 1 gives Position 12, SourceIn 3 and SourceOut 4.5.
            clip.Position = original.Position + region.Start;
            clip.SourceIn = original.SourceIn + region.Start;
            clip.SourceOut = original.SourceIn + region.End;
            clip.FadeSeconds = .008;
            // Automation is cut to the phrase range, with the clip's static gain or pan as the
            // fallback value.
            clip.GainAutomation = Automation.Slice(original.GainAutomation, region.Start, region.End, original.Gain);
            clip.PanAutomation = Automation.Slice(original.PanAutomation, region.Start, region.End, original.Pan);
            session.Tracks.Insert(index++, clip);
        }
        if (session.Tracks.Count > 512) throw new InvalidOperationException("Phrase organization exceeds the project clip limit.");
        return session;
    }

    /// <summary>Point a clip at a newly rendered WAV. The original pointer is kept for undo semantics.</summary>
    public static void Rendered(AudioTrack clip, string file, ClipAudio audio)
    {
        // The pointer is saved only while OriginalFile is empty, so repeated renders keep the
        // first source.
        if (clip.OriginalFile == "") { clip.OriginalFile = clip.File; clip.OriginalSourceIn = clip.SourceIn; clip.OriginalSourceOut = clip.SourceOut; }
        audio.Write(file);
        clip.File = file;
        clip.SourceIn = 0;
        clip.SourceOut = audio.Seconds;
        clip.PitchProcessing = null;
        AudioFiles.Inspect(clip);
    }
}
