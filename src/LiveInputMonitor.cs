using System.Threading.Channels;
using NAudio.Wave;

namespace Valvalin;

/// <summary>
/// The sound of the input monitor: live tuning, then the built-in rack, then the plugin chain.
/// With none of them each input sample reaches both channels unchanged; the input is never
/// written.
/// </summary>
public sealed class LiveMonitorProcessor : IDisposable
{
    readonly LivePitch? pitch;
    readonly EffectsProcessor? rack;
    readonly LivePluginChain? plugins;
    float[] tuned = [];

    public LiveMonitorProcessor(PitchSettings? tuning, TrackEffects? rack, LivePluginSettings? plugins)
    {
        if (tuning != null) pitch = new LivePitch(tuning);
        if (rack != null) this.rack = new EffectsProcessor(rack);
        if (plugins is { Active: true }) { this.plugins = new LivePluginChain(plugins.Copy(), true); this.plugins.Prepare(); }
    }

    public string? Error => plugins?.Error;

    public void Process(float[] mono, float[] stereo)
    {
        ReadOnlySpan<float> source = mono;
        if (pitch != null)
        {
            if (tuned.Length < mono.Length) tuned = new float[mono.Length];
            pitch.Process(mono, tuned.AsSpan(0, mono.Length)); source = tuned.AsSpan(0, mono.Length);
        }
        for (int i = 0; i < mono.Length; i++)
        {
            float left = source[i], right = source[i];
            rack?.Process(ref left, ref right);
            stereo[i * 2] = left; stereo[i * 2 + 1] = right;
        }
        plugins?.Process(stereo, mono.Length);
    }

    public void Dispose() => plugins?.Dispose();
}

/// <summary>
/// Plays what the input hears while a take records. Blocks arrive from the capture thread and are
/// only queued there; a worker shapes them and feeds a short buffer that is played on its own
/// output device, or read through Stream when the driver (ASIO) mixes it in.
/// </summary>
public sealed class LiveInputMonitor : IDisposable
{
    readonly Channel<byte[]> queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
    readonly BufferedWaveProvider buffer = new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { BufferDuration = TimeSpan.FromMilliseconds(200), DiscardOnBufferOverflow = true, ReadFully = true };
    readonly LiveMonitorProcessor processor;
    readonly WaveOutEvent? output;
    readonly Task worker;
    volatile string? error;

    public LiveInputMonitor(int outputDevice, PitchSettings? tuning, bool external, TrackEffects? rack, LivePluginSettings? plugins)
    {
        processor = new LiveMonitorProcessor(tuning, rack, plugins);
        Stream = buffer.ToSampleProvider();
        worker = Task.Run(async () =>
        {
            try
            {
                await foreach (byte[] block in queue.Reader.ReadAllAsync())
                {
                    var mono = new float[block.Length / 2]; var stereo = new float[mono.Length * 2];
                    for (int i = 0; i < mono.Length; i++) mono[i] = (short)(block[i * 2] | block[i * 2 + 1] << 8) / 32768f;
                    processor.Process(mono, stereo);
                    if (processor.Error != null) error = "Monitor plugin: " + processor.Error;
                    var bytes = new byte[stereo.Length * 4]; Buffer.BlockCopy(stereo, 0, bytes, 0, bytes.Length);
                    buffer.AddSamples(bytes, 0, bytes.Length);
                }
            }
            catch (Exception exception) { error = "Monitoring stopped: " + exception.Message; }
        });
        if (external) return;
        try
        {
            output = new WaveOutEvent { DeviceNumber = outputDevice, DesiredLatency = 60, NumberOfBuffers = 3 };
            output.Init(buffer); output.Play();
        }
        catch { queue.Writer.TryComplete(); output?.Dispose(); processor.Dispose(); throw; }
    }

    /// <summary>48 kHz stereo float monitor sound, for a driver that mixes it into its own output.</summary>
    public ISampleProvider Stream { get; }
    public string? Error => error;

    /// <summary>16-bit mono 48 kHz PCM from the capture thread; never waits.</summary>
    public void Enqueue(byte[] pcm) => queue.Writer.TryWrite(pcm);

    public async Task FinishAsync()
    {
        queue.Writer.TryComplete();
        try { await worker.WaitAsync(TimeSpan.FromSeconds(2)); } catch (TimeoutException) { error ??= "Monitoring did not stop in time."; }
        Dispose();
    }

    public void Dispose()
    {
        queue.Writer.TryComplete();
        output?.Stop(); output?.Dispose();
        if (worker.IsCompleted) processor.Dispose();
    }
}
