/*
 * Wraps a SessionMixer as an NAudio sample provider that either plays straight through or repeats
 * the session's loop range, running master plugins only on the loop path. Positions are counted in
 * stereo frames at 48,000 per second. Audio is made in 512-frame blocks that Read copies out
 * across calls, after skipping the plugin latency once.
 */
namespace Valvalin;

public sealed class LoopingMixer : NAudio.Wave.ISampleProvider, IDisposable
{
    private readonly Session session; private readonly bool loop; private SessionMixer mixer; private long frame; private readonly long start, end;
    private readonly float[] block = new float[1024], key = new float[1024], part = new float[1024], partKey = new float[1024]; private readonly LivePluginChain? plugins; private int at, available, skip; private bool prepared;
    public NAudio.Wave.WaveFormat WaveFormat => mixer.WaveFormat; public float Peak { get; private set; }
    public LoopingMixer(Session source, double seek, bool looping)
    {
        session = ProjectStore.Clone(source); loop = looping; start = (long)Math.Round(session.LoopStart * 48000d); end = (long)Math.Round(session.LoopEnd * 48000d);
        // The upper bound of 4,147,200,000 frames is 86,400 seconds at 48,000 frames per second.
        if (loop && (end <= start || end > 4147200000)) throw new InvalidOperationException("Set a valid loop range.");
        // A seek outside the loop snaps to the loop start.
        if (loop && (seek < session.LoopStart || seek >= session.LoopEnd)) seek = session.LoopStart;
        frame = (long)Math.Round(seek * 48000d); mixer = new SessionMixer(session, seek, !loop);
        if (loop && session.MasterPlugins.Active) { var settings = session.MasterPlugins.Copy(); settings.Bpm = session.Bpm; settings.StartSeconds = seek; settings.TempoMap = session.TempoMap.ToList(); settings.LoopStart = session.LoopStart; settings.LoopEnd = session.LoopEnd; plugins = new LivePluginChain(settings, true); }
    }
    private void LoopBlock(int frames)
    {
        int done = 0; Array.Clear(block); Array.Clear(key);
        while (done < frames)
        {
            // On reaching the loop end the mixer is rewound. For example, with end 1000, frame 800
            // and 512 frames requested, 200 frames are read, then 312 from the start.
            if (frame >= end) { mixer.ResetForLoop(start / 48000d); frame = start; }
            // done and frame advance by n even when ReadRaw returns fewer frames, so the cleared
            // zeros fill the gap as silence.
            int n = (int)Math.Min(frames - done, end - frame); int actual = mixer.ReadRaw(part, partKey, n);
            Array.Copy(part, 0, block, done * 2, actual * 2); Array.Copy(partKey, 0, key, done * 2, actual * 2); done += n; frame += n;
        }
    }
    public int Read(float[] output, int offset, int count)
    {
        if (!loop) { int value = mixer.Read(output, offset, count); Peak = mixer.Peak; return value; }
        // Count is rounded down to whole stereo pairs.
        if (offset < 0 || count < 0 || offset + count > output.Length) throw new ArgumentException("Invalid loop buffer."); count -= count % 2;
        // On the first read the plugins are prepared and their reported latency is recorded as
        // frames to discard from the start of the output.
        if (!prepared) { plugins?.Prepare(); skip = plugins?.LatencySamples ?? 0; prepared = true; }
        int produced = 0; Peak = 0;
        while (produced < count / 2)
        {
            if (available == 0)
            {
                LoopBlock(512); plugins?.Process(block, 512, key);
                // For example, 700 frames of latency drops the whole first block, leaving 188 to
                // skip, then the first 188 frames of the second block.
                at = 0; available = 512; int drop = Math.Min(skip, available); skip -= drop; at += drop; available -= drop;
                if (available == 0) continue;
            }
            int n = Math.Min(available, count / 2 - produced); Array.Copy(block, at * 2, output, offset + produced * 2, n * 2); produced += n; at += n; available -= n;
        }
        // Peak covers only the samples written by this call.
        for (int i = offset; i < offset + produced * 2; ++i) Peak = Math.Max(Peak, Math.Abs(output[i]));
        return produced * 2;
    }
    public void Dispose() { plugins?.Dispose(); mixer.Dispose(); }
}
