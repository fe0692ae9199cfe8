/*
 * Drives playback, recording and export of a Session through NAudio. Playback runs a producer task
 * that fills a BufferedWaveProvider from a LoopingMixer ahead of a WaveOutEvent. The current
 * CancellationTokenSource marks the live run, so late callbacks from an older run are ignored.
 * Recording goes either to an AsioRecordingSession or to a WaveInEvent whose callback sends each
 * chunk to an optional live monitor, a bounded analysis channel and a disk spool.
 * StopRecordingAsync drains these and rethrows the first captured error, and Export renders
 * offline to 16-bit stereo.
 */
using System.IO;
using System.Threading.Channels;
using NAudio.Wave;

namespace Valvalin;

public sealed class AudioEngine : IDisposable
{
    WaveOutEvent output;
    /// <summary>
    /// Token source of the current playback run, compared by reference in the producer and
    /// PlaybackStopped handler so only the newest run updates peak, LastError and playbackEnded.
    /// </summary>
    CancellationTokenSource cancellation;
    Task producer;
    WaveInEvent capture;
    RecordingSpool recordingWriter;
    Channel<byte[]> analysisQueue;
    Task captureWriter;
    /// <summary>
    /// Completed by the RecordingStopped handler; StopRecordingAsync waits on it with a timeout
    /// before draining the spool.
    /// </summary>
    TaskCompletionSource captureStopped;
    Exception captureError;
    Task analysisTask;
    LiveInputMonitor monitor;
    AsioRecordingSession asio;
    public string AsioDriver { get; set; } = "";
    public bool UseAsio { get; set; }
    public int AsioInputChannel { get; set; }
    /// <summary>
    /// While an ASIO session exists its state takes precedence over the WaveIn fields;
    /// MonitorStatus, Health and Peak follow the same rule.
    /// </summary>
    public bool RecordingEnded => asio?.Ended ?? CaptureEnded;
    public int MonitorOutputDevice { get; set; } = -1;
    public bool MonitorEnabled { get; set; }
    public PitchSettings MonitorPitch { get; set; }
    public string MonitorStatus => monitor?.Error ?? asio?.MonitorStatus;
    public TrackEffects MonitorEffects { get; set; }
    public LivePluginSettings MonitorPlugins { get; set; } = new();
    long capturedFrames;
    /// <summary>
    /// Divisor for CapturedSeconds; 48000 is used until StartRecording sets the real rate.
    /// </summary>
    int captureRate = 48000;
    /// <summary>
    /// Frames are counted from bytes in the capture callback; at 48 kHz, 96000 frames read as 2.0
    /// seconds.
    /// </summary>
    public double CapturedSeconds => asio?.Seconds ?? Interlocked.Read(in capturedFrames) / (double)captureRate;
    public volatile bool AnalyzeInput = true;
    public volatile bool CaptureEnded;
    volatile bool playbackEnded;
    public bool PlaybackEnded => playbackEnded;
    volatile float peak;
    InputHealth health = InputHealth.Empty;
    public InputHealth Health { get => asio?.Health ?? health; private set => health = value; }
    public bool Playing => output != null;
    public bool Recording => capture != null || asio != null;
    /// <summary>
    /// GetPosition reports bytes, and dividing by 384000 turns them into seconds; 0 is returned
    /// when nothing is playing.
    /// </summary>
    public double PlaybackSeconds => output?.GetPosition() / 384000d ?? 0;
    public float Peak => asio?.Peak ?? peak;
    public string LastError { get; private set; }

    public async Task PlayAsync(Session session, double seek, int device, bool loop = false)
    {
        // A previous run is always stopped first, so at most one producer feeds the device.
        StopPlayback();
        LastError = null;
        playbackEnded = false;
        var mixer = new LoopingMixer(session, seek, loop);
        var buffer = new BufferedWaveProvider(mixer.WaveFormat)
        { BufferDuration = TimeSpan.FromSeconds(1), ReadFully = true };
        var draining = new DrainWaveProvider(buffer);
        var cts = cancellation = new CancellationTokenSource();
        // Set once enough audio is buffered or the mix ends, so the device is only opened on
        // prefilled audio; continuations run asynchronously so PlayAsync does not resume on the
        // producer thread.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        producer = Task.Run(async () =>
        {
            using (mixer)
            {
                var samples = new float[4096];
                var bytes = new byte[samples.Length * 4];
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        // Above 0.35 s of buffered audio the producer idles in 5 ms steps instead
                        // of growing the buffer toward its 1 s limit.
                        if (buffer.BufferedDuration.TotalSeconds > 0.35)
                        {
                            ready.TrySetResult();
                            await Task.Delay(5, cts.Token);
                            continue;
                        }
                        int n = mixer.Read(samples, 0, samples.Length);
                        // Zero samples means the mix has ended; the finally block then completes
                        // the draining provider so output can run dry and stop.
                        if (n == 0) { ready.TrySetResult(); return; }
                        // A superseded run may still be reading, and the reference check keeps it
                        // from overwriting the meter of the newer run.
                        if (cancellation == cts) peak = mixer.Peak;
                        // n floats become n*4 bytes; a full 4096-sample read is 16384 bytes.
                        Buffer.BlockCopy(samples, 0, bytes, 0, n * 4);
                        buffer.AddSamples(bytes, 0, n * 4);
                    }
                }
                catch (OperationCanceledException) { ready.TrySetCanceled(); }
                catch (Exception e) { if (cancellation == cts) LastError = e.Message; ready.TrySetException(e); }
                finally { draining.Complete(); ready.TrySetResult(); }
            }
        });
        // Failures of the producer before readiness surface here through ready.
        await ready.Task;
        // A StopPlayback or newer PlayAsync during prefill leaves the device unopened.
        if (cts.IsCancellationRequested) return;
        try
        {
            output = new WaveOutEvent { DeviceNumber = device, DesiredLatency = 100 };
            output.PlaybackStopped += (_, e) =>
            {
                // StopPlayback clears cancellation before stopping the device, so a deliberate
                // stop or a replaced run does not set playbackEnded.
                if (cancellation != cts) return;
                if (e.Exception != null) LastError = e.Exception.Message;
                playbackEnded = true;
            };
            output.Init(draining);
            output.Play();
        }
        catch { StopPlayback(); throw; }
    }

    public void StopPlayback()
    {
        // Clearing the field before Cancel and Stop is what makes the producer and PlaybackStopped
        // checks treat this run as stale.
        var cts = cancellation; cancellation = null; cts?.Cancel();
        var playback = output; output = null; playback?.Stop(); playback?.Dispose();
        peak = 0;
    }

    public async Task StartAsioRecordingAsync(Session session, double seek, string file)
    {
        if (Recording) throw new InvalidOperationException("Already recording.");
        StopPlayback();
        // The ASIO session receives the result of ProjectStore.Clone rather than the session
        // object passed in.
        var monitored = ProjectStore.Clone(session);
        asio = new AsioRecordingSession(AsioDriver, AsioInputChannel, monitored, seek, file,
            MonitorEnabled, MonitorPitch, () => AnalyzeInput, MonitorEffects, MonitorPlugins);
        // On a failed start the session is disposed and the field cleared, so Recording reads
        // false again.
        try { await asio.StartAsync(); }
        catch { asio.Dispose(); asio = null; throw; }
    }

    public void StartRecording(string file, int device, int sampleRate)
    {
        if (Recording) throw new InvalidOperationException("Already recording.");
        // Only 48 kHz input is accepted while monitoring; other rates are allowed without the
        // monitor.
        if (MonitorEnabled && sampleRate != 48000)
            throw new InvalidOperationException("Live monitoring currently requires 48 kHz input.");
        Interlocked.Exchange(ref capturedFrames, 0);
        captureRate = sampleRate;
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var source = new WaveInEvent { DeviceNumber = device, WaveFormat = new WaveFormat(sampleRate, 16, 1),
            BufferMilliseconds = 30, NumberOfBuffers = 4 };
        var stream = new WaveFileWriter(file, source.WaveFormat);
        var spool = new RecordingSpool(stream, 128,
            new RecordingJournal(file, sampleRate, 1, 16, false));
        recordingWriter = spool;
        captureWriter = spool.Completion;
        // Analysis keeps at most four pending chunks and drops the oldest, so a slow analyzer
        // never blocks the capture callback.
        var analysis = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
        var analyzer = new CaptureAnalyzer();
        CaptureEnded = false;
        Health = InputHealth.Empty;
        // Analyzer exceptions are swallowed per chunk so one bad chunk does not end analysis; the
        // loop ends when the writer is completed.
        analysisTask = Task.Run(async () =>
        {
            await foreach (var chunk in analysis.Reader.ReadAllAsync())
                try { Health = analyzer.Analyze(chunk, sampleRate, AnalyzeInput); }
                catch { }
        });
        captureError = null;
        captureStopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        analysisQueue = analysis;
        source.DataAvailable += (_, e) =>
        {
            // The callback buffer is copied once, and that same copy goes to the monitor, analysis
            // and spool.
            var copy = new byte[e.BytesRecorded];
            Buffer.BlockCopy(e.Buffer, 0, copy, 0, copy.Length);
            // 16-bit mono is two bytes per frame: a 30 ms buffer at 48 kHz is 2880 bytes, adding
            // 1440 frames.
            Interlocked.Add(ref capturedFrames, e.BytesRecorded / 2);
            monitor?.Enqueue(copy);
            analysis.Writer.TryWrite(copy);
            // A refused spool write stops the take and keeps the spool's error, or a generic
            // backlog error when it has none.
            if (!spool.TryWrite(copy))
            {
                captureError = spool.Error ?? new IOException(
                    "Recording stopped: disk writer could not keep up. Take may be incomplete.");
                source.StopRecording();
            }
        };
        // However capture ends, this handler completes the spool and analysis writer, marks
        // CaptureEnded and releases StopRecordingAsync.
        source.RecordingStopped += (_, e) => { if (e.Exception != null) captureError = e.Exception; spool.Complete(); analysis.Writer.TryComplete(); CaptureEnded = true; captureStopped.TrySetResult(); };
        capture = source;
        try
        {
            if (MonitorEnabled)
                monitor = new LiveInputMonitor(MonitorOutputDevice, MonitorPitch, false, MonitorEffects, MonitorPlugins);
            // If the monitor or device fails to start, the catch undoes monitor, capture, spool
            // and analysis so Recording is false again.
            source.StartRecording();
        }
        catch
        { monitor?.Dispose(); monitor = null; capture = null; source.Dispose(); spool.Complete(); analysis.Writer.TryComplete(); throw; }
    }

    public async Task StopRecordingAsync()
    {
        if (asio != null)
        {
            // asio is cleared even when StopAsync throws, so a failed stop still allows a new
            // take.
            var active = asio; try { await active.StopAsync(); } finally { asio = null; }
            return;
        }
        var source = capture; if (source == null) return;
        try
        {
            source.StopRecording();
            // Waits up to 8 s for RecordingStopped; a timeout becomes captureError unless an
            // earlier error is already held.
            if (captureStopped != null) await captureStopped.Task.WaitAsync(TimeSpan.FromSeconds(8));
        }
        catch (Exception ex) { captureError ??= ex; recordingWriter?.Complete(); }
        finally { source.Dispose(); capture = null; recordingWriter?.Complete(); analysisQueue?.Writer.TryComplete(); }
        // The spool was completed above; waiting up to 8 s lets queued chunks reach the file.
        if (captureWriter != null)
        {
            try { await captureWriter.WaitAsync(TimeSpan.FromSeconds(8)); }
            catch (Exception ex) { captureError ??= ex; }
        }
        if (analysisTask != null)
        {
            // Analysis gets 2 s; it only feeds Health.
            try { await analysisTask.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception ex) { captureError ??= ex; }
        }
        if (monitor != null) { await monitor.FinishAsync(); monitor = null; }
        // A spool error is used only when nothing else was recorded first.
        captureError ??= recordingWriter?.Error;
        // The file is kept, and the wrapping IOException appends the original message.
        if (captureError != null)
            throw new IOException("Capture ended with an error. Audio retained in session folder. " +
                captureError.Message, captureError);
    }

    public static (double duration, float peak) Export(Session session, string path)
    {
        if (session.Duration <= 0) throw new InvalidOperationException("Add audio first.");
        // Rendering goes to a side file so a failed or clipping export never replaces an existing
        // file at path.
        string temp = path + ".rendering";
        float maxPeak = 0;
        // The finally below deletes the side file whenever the render, peak check or move did not
        // complete.
        try
        {
            using (var mixer = new SessionMixer(session, 0, true))
            using (var writer = new WaveFileWriter(temp, new WaveFormat(48000, 16, 2)))
            {
                var samples = new float[8192]; var bytes = new byte[samples.Length * 2]; int n;
                while ((n = mixer.Read(samples, 0, samples.Length)) > 0)
                {
                    maxPeak = Math.Max(maxPeak, mixer.Peak);
                    // Each float is clamped to ±1, scaled by 32767, rounded and stored low byte
                    // first: 0.5 becomes 16384, bytes 0x00 then 0x40.
                    for (int i = 0; i < n; i++) { short v = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * 32767f); bytes[i * 2] = (byte)v; bytes[i * 2 + 1] = (byte)(v >> 8); }
                    writer.Write(bytes, 0, n * 2);
                }
            }
            // A mixer peak of 1.12 reports 1.0 dBFS and aborts, leaving path untouched.
            if (maxPeak > 1f)
                throw new InvalidOperationException(
                    $"Mix exceeds 0 dBFS (peak {20 * Math.Log10(maxPeak):0.0} dBFS). Lower track levels before exporting.");
            File.Move(temp, path, true);
            return (session.Duration, maxPeak);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Dispose only requests a WaveIn stop; draining and error reporting happen in
    /// StopRecordingAsync.
    /// </summary>
    public void Dispose() { StopPlayback(); capture?.StopRecording(); monitor?.Dispose(); monitor = null;
        asio?.Dispose(); asio = null; }
}
