/*
 * Streams audio blocks through VST3 plugins hosted in a separate worker process, talking over a
 * private named pipe. Each message is a 4-byte body length followed by the body. A request holds a
 * command byte (0 close, 1 open, 2 process, 3 reset) and its fields; a reply holds an ok flag,
 * then the payload or an error text. Process sends nothing until Prepare has succeeded, and after
 * any failure blocks pass unchanged while the position still advances.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Valvalin;

/// <summary>
/// A live chain of VST3 inserts for one stream (a track, the master or the monitor). The plugins
/// run in one worker process (this program with --vst-stream-worker), kept across seeks and loop
/// passes. A worker that fails, crashes or stalls leaves the block as it came in and sets Error;
/// the mixer is never blocked past the timeout and never sees an exception.
/// </summary>
public sealed class LivePluginChain : IDisposable
{
    /// <summary>
    /// Limit for launching the worker, connecting and opening the plugins; per-block calls use
    /// timeout instead.
    /// </summary>
    static readonly TimeSpan Startup = TimeSpan.FromSeconds(20);
    readonly LivePluginSettings settings;
    readonly TimeSpan timeout;
    Process? worker;
    NamedPipeServerStream? pipe;
    double position;

    public LivePluginChain(LivePluginSettings settings, bool realtime)
    {
        // A private copy, transport fields included, so later edits by the caller do not reach the
        // running chain.
        this.settings = settings.Copy();
        timeout = TimeSpan.FromSeconds(realtime ? 1 : 5);
        position = settings.StartSeconds;
    }

    /// <summary>Frames of delay that the enabled slots report, summed.</summary>
    public int LatencySamples { get; private set; }
    public string? Error { get; private set; }

    public void Prepare()
    {
        // Runs at most once: after a start or any failure, later calls do nothing, so a failed
        // chain is never restarted.
        if (worker != null || Error != null || !settings.Active) return;
        try
        {
            settings.Validate();
            string name = "valvalin-chain-" + Guid.NewGuid().ToString("N");
            pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            worker = System.Diagnostics.Process.Start(VstPlugins.Worker("--vst-stream-worker", name)) ?? throw new InvalidOperationException("The plugin worker could not start.");
            var connected = pipe.WaitForConnectionAsync();
            // WaitAny returns 0 only when the connection finishes first; the worker exiting first
            // or the limit passing counts as failure.
            if (Task.WaitAny([connected, worker.WaitForExitAsync()], Startup) != 0 || !connected.IsCompletedSuccessfully)
                throw new IOException("The plugin worker ended before it started.");
        }
        catch (Exception exception) { Fail(exception.Message); return; }
        // Bpm follows the JSON because the serializer skips it; the reply holds the summed
        // latency.
        if (Exchange(1, w => { w.Write(JsonSerializer.Serialize(settings)); w.Write(settings.Bpm); }, Startup) is { } reply) LatencySamples = reply.ReadInt32();
    }

    /// <summary>Processes interleaved stereo in place; the optional key goes to the sidechain slot.</summary>
    public void Process(float[] stereo, int frames, float[]? sidechain = null)
    {
        if (pipe != null)
        {
            // Automation is read at the block's start: clip time for a track, song time for the master.
            double at = position - settings.AutomationOriginSeconds;
            // One (slot index, parameter id, value) per non-empty lane, read at the block's start;
            // the slot's fixed value, or else the lane's first point, is passed as the default.
            var values = settings.Slots.SelectMany((slot, index) => slot.Automation.Where(lane => lane.Value.Count > 0)
                .Select(lane => (index, lane.Key, Automation.ValueAt(lane.Value, at, slot.Parameters.GetValueOrDefault(lane.Key, lane.Value[0].Value))))).ToList();
            var reply = Exchange(2, w =>
            {
                // Field order must match the worker's command 2 reads: frames, position, tempo
                // there, automation values, interleaved audio, then the key flag and key.
                w.Write(frames); w.Write(position); w.Write(SongTempo.BpmAtSeconds(position, settings.Bpm, settings.TempoMap));
                w.Write(values.Count); foreach (var (slot, id, value) in values) { w.Write(slot); w.Write(id); w.Write(value); }
                w.Write(MemoryMarshal.AsBytes(stereo.AsSpan(0, frames * 2)));
                w.Write(sidechain != null); if (sidechain != null) w.Write(MemoryMarshal.AsBytes(sidechain.AsSpan(0, frames * 2)));
            }, timeout);
            // The block is replaced only by a whole reply, so a failure leaves it byte-identical.
            if (reply != null) reply.Read(MemoryMarshal.AsBytes(stereo.AsSpan(0, frames * 2)));
        }
        position += frames / 48000.0;
        // With a loop of 10 to 20 s, a 1024-frame block at 19.99 s ends near 20.0113 s and wraps
        // to 10.0113 s; a loop whose end is not after its start never wraps.
        if (settings.LoopEnd > settings.LoopStart && position >= settings.LoopEnd) position = settings.LoopStart + (position - settings.LoopEnd);
    }

    /// <summary>Moves the transport and clears the plugins' tails; the worker stays.</summary>
    public void Seek(double seconds)
    {
        position = seconds;
        if (pipe != null) Exchange(3, _ => { }, timeout);
    }

    BinaryReader? Exchange(byte command, Action<BinaryWriter> body, TimeSpan limit)
    {
        var request = new MemoryStream();
        // A zero reserves the length prefix and is then overwritten with the body size; a bodyless
        // reset request is 5 bytes, prefixed with 1.
        using (var writer = new BinaryWriter(request, Encoding.UTF8, true)) { writer.Write(0); writer.Write(command); body(writer); writer.Seek(0, SeekOrigin.Begin); writer.Write((int)request.Length - 4); }
        var stream = pipe!;
        using var cancel = new CancellationTokenSource(limit);
        // The pipe I/O runs on a pool task so the caller can stop waiting, and the token cancels
        // it when the limit passes.
        var call = Task.Run(async () =>
        {
            await stream.WriteAsync(request.GetBuffer().AsMemory(0, (int)request.Length), cancel.Token);
            var size = new byte[4]; await stream.ReadExactlyAsync(size, cancel.Token);
            var data = new byte[BitConverter.ToInt32(size)]; await stream.ReadExactlyAsync(data, cancel.Token);
            return data;
        });
        try
        {
            // The 250 ms grace lets a cancelled call fault into the catch below; this branch
            // handles a call that still has not finished.
            if (!call.Wait(limit + TimeSpan.FromMilliseconds(250))) { Fail("The plugin stopped responding and was closed. Audio passes dry."); return null; }
            var reply = new BinaryReader(new MemoryStream(call.Result));
            // The reader is returned just past the ok flag, at the payload.
            if (reply.ReadBoolean()) return reply;
            Fail(reply.ReadString());
        }
        catch (AggregateException exception) { Fail(exception.InnerException is OperationCanceledException ? "The plugin stopped responding and was closed. Audio passes dry." : "The plugin worker stopped: " + exception.InnerException?.Message); }
        return null;
    }

    void Fail(string message)
    {
        Error = message;
        try { worker?.Kill(true); } catch (InvalidOperationException) { }
        // With the pipe gone, later Process and Seek calls pass through without the worker.
        pipe?.Dispose(); pipe = null;
    }

    public void Dispose()
    {
        // Close is asked for within 300 ms so the worker can close its plugins; a worker still
        // running is then killed.
        if (pipe != null) try { Exchange(0, _ => { }, TimeSpan.FromMilliseconds(300)); } catch (ObjectDisposedException) { }
        try { if (worker is { HasExited: false }) worker.Kill(true); } catch (InvalidOperationException) { }
        pipe?.Dispose(); pipe = null; worker?.Dispose(); worker = null;
    }
}

/// <summary>The --vst-stream-worker side of LivePluginChain: hosts one chain's plugins until the chain closes.</summary>
public static class LivePluginWorker
{
    public static void Run(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(10000);
        // Each plugin keeps its index in the chain's Slots, because automation values arrive keyed
        // by that index and disabled slots are skipped.
        var slots = new List<(int Index, nint Context, bool Sidechain)>();
        var size = new byte[4];
        try
        {
            while (true)
            {
                // End of stream means the chain closed the pipe.
                try { pipe.ReadExactly(size); } catch (EndOfStreamException) { return; }
                var body = new byte[BitConverter.ToInt32(size)]; pipe.ReadExactly(body);
                var request = new BinaryReader(new MemoryStream(body));
                byte command = request.ReadByte();
                // Close is answered before returning so the chain's Dispose gets a reply.
                if (command == 0) { Answer(pipe, w => { }); return; }
                // Failures other than IOException are answered with ok false and the message,
                // which fails the chain; an IOException escapes Run after the finally closes the
                // plugins.
                try
                {
                    if (command == 1)
                    {
                        var settings = JsonSerializer.Deserialize<LivePluginSettings>(request.ReadString()) ?? throw new InvalidDataException("Invalid plugin chain.");
                        settings.Validate(); settings.Bpm = request.ReadDouble();
                        int latency = 0;
                        for (int i = 0; i < settings.Slots.Count; i++)
                        {
                            var slot = settings.Slots[i]; if (!slot.Enabled) continue;
                            nint context = NativeVst.Open(slot.Module, settings.Bpm, false, slot.StateBase64, slot.Parameters);
                            slots.Add((i, context, slot.Sidechain)); latency += Math.Max(0, NativeVst.valvalin_vst_latency(context));
                        }
                        Answer(pipe, w => w.Write(latency));
                    }
                    else if (command == 2)
                    {
                        int frames = request.ReadInt32(); double seconds = request.ReadDouble(), tempo = request.ReadDouble();
                        for (int n = request.ReadInt32(); n > 0; n--) { int index = request.ReadInt32(); uint id = request.ReadUInt32(); double value = request.ReadDouble(); foreach (var slot in slots.Where(s => s.Index == index)) NativeVst.Set(slot.Context, id, value); }
                        var audio = new float[frames * 2]; request.Read(MemoryMarshal.AsBytes(audio.AsSpan()));
                        float[]? key = null; if (request.ReadBoolean()) { key = new float[frames * 2]; request.Read(MemoryMarshal.AsBytes(key.AsSpan())); }
                        var input = new float[1024]; var keyBlock = new float[1024]; var output = new float[1024];
                        // Slots run in series over the whole block in 512-frame pieces that fill
                        // the 1024-float stereo buffers; a 1200-frame block runs as 512, 512 and
                        // 176 frames, each stamped with its own time.
                        foreach (var slot in slots)
                            for (int at = 0; at < frames; at += 512)
                            {
                                int count = Math.Min(512, frames - at);
                                Array.Copy(audio, at * 2, input, 0, count * 2);
                                if (key != null) Array.Copy(key, at * 2, keyBlock, 0, count * 2);
                                NativeVst.Process(slot.Context, input, slot.Sidechain && key != null ? keyBlock : null, output, count, seconds + at / 48000.0, tempo);
                                Array.Copy(output, 0, audio, at * 2, count * 2);
                            }
                        Answer(pipe, w => w.Write(MemoryMarshal.AsBytes(audio.AsSpan())));
                    }
                    else if (command == 3) { foreach (var slot in slots) NativeVst.valvalin_vst_reset(slot.Context); Answer(pipe, w => { }); }
                }
                catch (Exception exception) when (exception is not IOException) { Answer(pipe, w => w.Write(exception.Message), false); }
            }
        }
        finally { foreach (var slot in slots) NativeVst.valvalin_vst_close(slot.Context); }
    }

    static void Answer(Stream pipe, Action<BinaryWriter> body, bool ok = true)
    {
        var reply = new MemoryStream();
        // Same framing as the requests, with the ok flag where the command byte was.
        using (var writer = new BinaryWriter(reply, Encoding.UTF8, true)) { writer.Write(0); writer.Write(ok); body(writer); writer.Seek(0, SeekOrigin.Begin); writer.Write((int)reply.Length - 4); }
        pipe.Write(reply.GetBuffer(), 0, (int)reply.Length); pipe.Flush();
    }
}
