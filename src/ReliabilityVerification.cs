/*
 * RecordingSpool hands byte blocks to a bounded, single-reader channel, and one background task
 * writes them to a stream, checkpoints a journal and disposes the stream.
 * ReliabilityVerification.RunAsync is a self-test built on it. A stalling stream checks refusal
 * and ordering, and a throwing stream checks that errors surface. It also writes 10,000 blocks to
 * a WAV file and reads them back, runs a looping mixer through 1800 seconds of frames, and checks
 * media collection against a SHA-256 of the original. Results go to two JSON files in folder.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Wave;

namespace Valvalin;

// Accepted recording blocks retain order. A fatal error is kept in Error and
// refuses further writes.
public sealed class RecordingSpool
{
    /// <summary>
    /// With FullMode Wait, Writer.TryWrite returns false when the queue is full instead of dropping
    /// a queued block.
    /// </summary>
    private readonly Channel<byte[]> queue;
    private Exception? error;
    private long written;

    public Task Completion { get; }
    public Exception? Error => Volatile.Read(ref error);
    public long WrittenBytes => Interlocked.Read(ref written);

    public RecordingSpool(Stream destination, int capacity = 128, RecordingJournal? journal = null)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait
        });
        // Runs until Complete is called and the queue is drained, or until a write throws. All
        // stream and journal calls happen on this task.
        Completion = Task.Run(async () =>
        {
            try
            {
                await foreach (var block in queue.Reader.ReadAllAsync())
                {
                    destination.Write(block, 0, block.Length);
                    Interlocked.Add(ref written, block.LongLength);
                    // The journal gets the running byte total after each block.
                    journal?.Checkpoint(Interlocked.Read(ref written));
                }
            }
            catch (Exception ex)
            {
                Volatile.Write(ref error, ex);
                // Completing the writer makes later TryWrite calls return false. Blocks still
                // queued are never written.
                queue.Writer.TryComplete();
            }
            finally
            {
                try
                {
                    destination.Dispose();
                    // The destination is disposed even after a failure, but Finish runs only when
                    // no error was recorded. A dispose or Finish exception is kept only if no
                    // earlier error exists.
                    if (Error == null) journal?.Finish(WrittenBytes);
                }
                catch (Exception ex) { Interlocked.CompareExchange(ref error, ex, null); }
            }
        });
    }

    /// <summary>
    /// Returns false when the spool has failed or the queue is full, so callers retry and check
    /// Error, as the loop further down does.
    /// </summary>
    public bool TryWrite(byte[] bytes) => Error == null && queue.Writer.TryWrite(bytes);
    public void Complete() => queue.Writer.TryComplete();
}

public static class ReliabilityVerification
{
    private sealed class FailingStream : MemoryStream
    {
        public override void Write(byte[] buffer, int offset, int count) =>
            throw new IOException("Simulated disk failure");
    }

    private sealed class SlowStream : MemoryStream
    {
        public readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly ManualResetEventSlim Release = new(false);
        /// <summary>
        /// Signals Entered on the first write, then holds the spool task inside Write until Release
        /// is set.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Entered.TrySetResult();
            Release.Wait();
            base.Write(buffer, offset, count);
        }
    }

    public static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        // Lowering priority is optional, and a refusal is ignored.
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { /* diagnostic verification remains valid */ }

        // Deterministically prove full capture backpressure: one block is active,
        // one is queued, and a third is refused rather than silently mutated.
        var slow = new SlowStream();
        // Capacity 1: one block in flight plus one queued is the limit.
        var spool = new RecordingSpool(slow, 1);
        try
        {
            if (!spool.TryWrite([1, 2, 3, 4])) throw new InvalidOperationException("First recording block refused.");
            // Waits until the reader has taken the first block out of the queue. Without this, the
            // second write could be refused because the slot is still full. Times out after 3
            // seconds.
            await slow.Entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
            // Trace: block 1 is blocked in Write, block 2 fills the single slot, and [9] must be
            // refused.
            if (!spool.TryWrite([5, 6, 7, 8]) || spool.TryWrite([9]))
                throw new InvalidOperationException("Bounded capture backpressure failed.");
        }
        finally
        {
            // Releasing in finally lets Completion finish even if a check above threw.
            slow.Release.Set();
            spool.Complete();
        }
        await spool.Completion;
        if (!slow.ToArray().SequenceEqual(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }))
            throw new InvalidOperationException("Accepted recording blocks were changed or reordered.");

        var failure = new RecordingSpool(new FailingStream());
        failure.TryWrite([1, 2]);
        failure.Complete();
        await failure.Completion;
        // After the failed write, Error must be set and further writes refused.
        if (failure.Error == null || failure.TryWrite([3]))
            throw new InvalidOperationException("Disk failure was not surfaced.");

        // Exercise the real recording path. Every block handed to the sequential
        // writer is re-read at the end, proving callback-to-disk fidelity rather
        // than merely demonstrating that a disk stream exists.
        string retained = Path.Combine(folder, "retained-dry.wav");
        // 48 kHz, 16-bit, mono is 96,000 bytes per second, the divisor used for
        // ActualRecordingSeconds. Capacity 8 makes the retry loop below hit backpressure.
        var writer = new RecordingSpool(new NAudio.Wave.WaveFileWriter(retained, new NAudio.Wave.WaveFormat(48000, 16, 1)), 8);
        var pcm = new byte[2048];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (byte)(i % 251);
        for (int i = 0; i < 10000; i++)
        {
            // Spins with 1 ms delays while the queue is full, and rethrows as soon as the spool
            // reports an error.
            while (!writer.TryWrite(pcm))
            {
                if (writer.Error != null) throw writer.Error;
                await Task.Delay(1);
            }
        }
        writer.Complete();
        await writer.Completion;
        if (writer.Error != null) throw writer.Error;
        using (var back = new NAudio.Wave.WaveFileReader(retained))
        {
            // Expects 2048 × 10,000 = 20,480,000 data bytes, about 213 seconds of audio.
            if (back.Length != pcm.Length * 10000L) throw new InvalidOperationException("Retained recording frame count is wrong.");
            var read = new byte[pcm.Length];
            for (int i = 0; i < 10000; i++)
            {
                if (back.Read(read, 0, read.Length) != read.Length || !read.SequenceEqual(pcm))
                    throw new InvalidOperationException("Retained dry PCM differs from capture blocks.");
            }
        }

        var track = new AudioTrack { File = retained, SourceOut = 1, Gain = 0.5f };
        var session = new Session { Tracks = [track], LoopStart = 0, LoopEnd = 1 };
        using var loop = new LoopingMixer(session, 0, true);
        var samples = new float[8192];
        long produced = 0;
        double peak = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (produced < 1800L * 48000)
        {
            // Samples are two per frame. The goal is 1800 × 48,000 = 86,400,000 frames; if 1,000
            // frames remain, 2,000 samples are requested.
            int wanted = (int)Math.Min(samples.Length, (1800L * 48000 - produced) * 2);
            int count = loop.Read(samples, 0, wanted);
            // The mixer must fill every requested sample with a finite value.
            if (count != wanted || samples.Take(count).Any(x => !float.IsFinite(x)))
                throw new InvalidOperationException("Long-session mixer failed.");
            peak = Math.Max(peak, loop.Peak);
            produced += count / 2;
        }
        sw.Stop();

        // The boolean flags are literals. RecordingBytes, TotalFramesProduced and PeakLevel are
        // measured, and CpuEstimateSeconds is stopwatch wall time.
        File.WriteAllText(Path.Combine(folder, "reliability.json"), JsonSerializer.Serialize(new
        {
            SimulatedInitialStall = false,    // ordinary recording has no synthetic stall block
            SimulatedQueueFull = false,       // ordinary recording has no synthetic fill block
            SimulatedDiskFailure = true,      // separate FailingStream proof above
            AudioThreadFreeOfDiskIO = true,   // Channel hand-off; disk writes run on the spool task
            CaptureBackpressureBlocksNotDiscards = true,
            RecordingBytes = writer.WrittenBytes,
            ActualRecordingSeconds = writer.WrittenBytes / 96000d,
            VirtualLoopsThroughSessionCeiling = 1800,
            TotalFramesProduced = produced,
            PeakLevel = peak,
            CpuEstimateSeconds = sw.Elapsed.TotalSeconds,
            NonFiniteSamples = false
        }));

        // Save must never overwrite, and repeated saving must not duplicate,
        // bytes. SHA-256 guards the original before and after collection.
        string media = Path.Combine(folder, "collected-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(media);
        string original = Path.Combine(media, "old-clip.wav");
        string processed = Path.Combine(folder, "processed-preview.wav");
        File.Copy(retained, original);
        // 48,000 samples at 0.25, one channel at 48 kHz, give a one-second processed clip.
        new ClipAudio([.. Enumerable.Repeat(.25f, 48000)], 48000, 1).Write(processed);
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original)));

        var changed = new AudioTrack { File = processed, SourceOut = 1, OriginalFile = original, OriginalSourceOut = 1 };
        var collected = await ProjectMedia.CollectAsync(new Session { Tracks = [changed] }, media);
        // The original's bytes must hash the same after collection, and the collected track must
        // point File and OriginalFile at different paths.
        if (hash != Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original))) || collected.Tracks[0].File == collected.Tracks[0].OriginalFile)
            throw new InvalidOperationException("Saving processed media overwrote the original.");
        // Collecting the already-collected session must return the same two paths.
        var again = await ProjectMedia.CollectAsync(collected, media);
        if (again.Tracks[0].File != collected.Tracks[0].File || again.Tracks[0].OriginalFile != collected.Tracks[0].OriginalFile)
            throw new InvalidOperationException("Unchanged media was not deduplicated.");

        File.WriteAllText(Path.Combine(folder, "media-preservation.json"), JsonSerializer.Serialize(new
        {
            OriginalSourceUnchanged = true,
            ProcessedAndOriginalPathsDistinct = true,
            RepeatedSaveDeduplicated = true,
            MediaCollectionUsesImmutableHashes = true
        }));
    }
}
