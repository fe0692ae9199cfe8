/*
 * Drives TimelineEdits.Apply with named commands on a one-clip session and checks the clip fields,
 * take activity and refusals that follow, plus a tempo change through BeatWarp.Retempo. Song
 * builds a 2-second 220 Hz clip placed at 1 s, with gain rising from 0 to 1.
 */
using Valvalin;
using Xunit;

public class TimelineEditTests
{
    static (Session Session, AudioTrack Clip) Song()
    {
        var clip = TestAudio.Track(TestAudio.Folder(), TestAudio.Sine(220, 96000));
        clip.Position = 1; clip.GainAutomation = [new AutomationPoint(0, 0), new AutomationPoint(2, 1)];
        return (new Session { Tracks = [clip] }, clip);
    }

    [Fact]
    public void SplitTrimCopyAndPasteEditTheSession()
    {
        var (session, clip) = Song(); AudioTrack? clipboard = null;
        Assert.True(TimelineEdits.Apply(session, "split", clip, 2, "", ref clipboard));
        var right = session.Tracks[1];
        // The split at 2 s falls one second into the clip, so the left half ends at source 1 and
        // the right half starts there. The gain ramp from 0 to 1 is cut at its midpoint, so the
        // right half starts at 0.5.
        Assert.Equal((1.0, 1.0), (clip.SourceOut, right.SourceIn));
        Assert.Equal(.5, right.GainAutomation[0].Value, 6);

        Assert.True(TimelineEdits.Apply(session, "trim-start", right, 2.5, "", ref clipboard));
        // The right half sat at 2 s with source in at 1 and a length of 1 s. Trimming its start to
        // 2.5 moves it 0.5 s later, so source in becomes 1.5 and 0.5 s remain.
        Assert.Equal((2.5, 1.5, .5), (right.Position, right.SourceIn, right.Duration));

        // copy is expected to return false but still fill the clipboard that the paste below uses.
        Assert.False(TimelineEdits.Apply(session, "copy", right, 0, "", ref clipboard));
        string lane = Guid.NewGuid().ToString("N");
        Assert.True(TimelineEdits.Apply(session, "paste", null, 6, lane, ref clipboard));
        var pasted = session.Tracks[^1];
        Assert.NotEqual(right.Id, pasted.Id);
        Assert.Equal((6.0, lane, 1.5), (pasted.Position, pasted.LaneKey, pasted.SourceIn));
        Assert.NotNull(ProjectStore.Clone(session));
    }

    [Fact]
    public void UsingATakeSilencesTheOverlappingTakesOnItsLane()
    {
        var (session, first) = Song(); AudioTrack? clipboard = null;
        TimelineEdits.Apply(session, "duplicate", first, 0, "", ref clipboard);
        var second = session.Tracks[1]; second.Position = first.Position;
        var elsewhere = ClipEdits.Copy(first); elsewhere.Id = Guid.NewGuid().ToString("N"); elsewhere.LaneId = Guid.NewGuid().ToString("N"); session.Tracks.Add(elsewhere);
        TimelineEdits.Apply(session, "take", second, 0, "", ref clipboard);
        // second is moved onto first's position so the two overlap on one lane, while elsewhere
        // sits on another lane and stays active.
        Assert.Equal([false, true, true], session.Tracks.Select(t => t.TakeActive));
    }

    [Fact]
    public void CommandsOutsideTheirRulesAreRefused()
    {
        var (session, clip) = Song(); AudioTrack? clipboard = null;
        // A trim-end only 0.01 s after the clip's start at 1 s must throw.
        Assert.Throws<InvalidOperationException>(() => TimelineEdits.Apply(session, "trim-end", clip, 1.01, "", ref clipboard));
        Assert.Throws<InvalidOperationException>(() => TimelineEdits.Apply(session, "loop-start", clip, session.LoopEnd, "", ref clipboard));
        Assert.Throws<InvalidOperationException>(() => TimelineEdits.Apply(session, "delete", null, 0, "", ref clipboard));
        Assert.False(TimelineEdits.Apply(session, "paste", null, 0, "", ref clipboard));
        Assert.Single(session.Tracks);
    }

    [Fact]
    public void ATempoLineOnASectionBoundaryRetimesTheSong()
    {
        string folder = TestAudio.Folder();
        var song = SongStarter.Create(SongStarter.Styles[0], folder, 92, 9, true);
        var retimed = BeatWarp.Retempo(song, [new TempoPoint(0, 92), new TempoPoint(16, 100)], folder, true);
        int chorus = song.Tracks.FindIndex(t => Math.Abs(t.Position * 92 / 60 - 48) < 1e-6);
        // The chorus starts at beat 48. The first 16 beats at 92 BPM take about 10.43 s and the
        // remaining 32 beats at 100 BPM take 19.2 s, about 29.63 s in all instead of the original
        // 31.30 s.
        Assert.Equal(16 * 60 / 92.0 + 32 * 60 / 100.0, retimed.Tracks[chorus].Position, 3);
        Assert.All(retimed.Tracks, t => Assert.True(File.Exists(t.File) && t.Duration > 0));
    }
}
