/*
 * VST3 plugins run through a native bridge inside a child copy of this program. The parent
 * serializes a PluginJob to a request file, starts the worker and waits for it. The worker opens
 * the module and lists its parameters, snapshots its state or renders audio, writing its answer to
 * a result file. Rendering converts input to 48 kHz stereo, or builds silence for MIDI. It feeds
 * 512-frame blocks with note events, then drops the plugin's latency and trims silent tail. A
 * self-check drives one module through each job kind and a live chain.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Valvalin;

/// <summary>
/// The calls into the VST3 bridge (ValvalinVst3.dll, shipped beside the exe) that the plugin
/// workers make; the editor and state calls are declared beside their own users.
/// </summary>
internal static class NativeVst
{
    const string Library = "ValvalinVst3.dll";
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern nint valvalin_vst_open([MarshalAs(UnmanagedType.LPUTF8Str)] string module, double rate, int block, double tempo, int instrument, byte[] error, int capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void valvalin_vst_close(nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int valvalin_vst_parameters(nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int valvalin_vst_parameter(nint context, int index, out uint id, byte[] name, int capacity, out double value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int valvalin_vst_set(nint context, uint id, double value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int valvalin_vst_latency(nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int valvalin_vst_process(nint context, float[] input, float[]? sidechain, float[] output, int frames, double seconds, double tempo);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] static extern int valvalin_vst_note(nint context, int offset, int note, int velocity, int on);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int valvalin_vst_reset(nint context);

    /// <summary>Opens a module at 48 kHz with 512-frame blocks, then its saved state and parameter values.</summary>
    public static nint Open(string module, double tempo, bool instrument, string state, IReadOnlyDictionary<uint, double> parameters)
    {
        // Accepts only a .vst3 path that exists as a file or a bundle directory; anything else
        // fails before native code is reached.
        if (!(module.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase) && (File.Exists(module) || Directory.Exists(module)))) throw new InvalidDataException("Choose an installed VST3 plugin.");
        var error = new byte[2048];
        nint context = valvalin_vst_open(module, 48000, 512, tempo, instrument ? 1 : 0, error, error.Length);
        // A zero context means the bridge wrote a UTF-8 message into the buffer; trailing NULs are
        // trimmed.
        if (context == 0) throw new InvalidOperationException(System.Text.Encoding.UTF8.GetString(error).TrimEnd('\0'));
        // If loading state or setting a parameter throws, the context is closed before rethrowing.
        // On success the caller owns the handle and must close it.
        try { PluginState.Load(context, state); foreach (var parameter in parameters) Set(context, parameter.Key, parameter.Value); }
        catch { valvalin_vst_close(context); throw; }
        return context;
    }
    public static void Set(nint context, uint id, double value) { if (valvalin_vst_set(context, id, value) == 0) throw new InvalidOperationException("Plugin rejected parameter " + id + "."); }
    public static void Note(nint context, int offset, MidiNote note, bool on) { if (valvalin_vst_note(context, offset, note.Note, note.Velocity, on ? 1 : 0) == 0) throw new InvalidOperationException("Plugin rejected a note."); }
    public static List<PluginParameter> Parameters(nint context)
    {
        var result = new List<PluginParameter>();
        // The native count is capped at 16384 and queried again each pass. Entries the bridge
        // answers with 0 are skipped, so the list can be shorter than the count.
        for (int i = 0; i < Math.Min(16384, valvalin_vst_parameters(context)); i++)
        {
            var name = new byte[1024];
            if (valvalin_vst_parameter(context, i, out uint id, name, name.Length, out double value) != 0) result.Add(new(id, System.Text.Encoding.UTF8.GetString(name).TrimEnd('\0'), value));
        }
        return result;
    }
    /// <summary>Interleaved stereo in and out, at most 512 frames a call.</summary>
    public static void Process(nint context, float[] input, float[]? sidechain, float[] output, int frames, double seconds, double tempo)
    {
        if (valvalin_vst_process(context, input, sidechain, output, frames, seconds, tempo) == 0) throw new InvalidOperationException("The plugin failed while processing audio.");
    }
}

public static class VstPlugins
{
    /// <summary>This program started again in a worker mode; under the dotnet host the program's own assembly comes first.</summary>
    internal static ProcessStartInfo Worker(params string[] arguments)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath!) == "dotnet") start.ArgumentList.Add(typeof(VstPlugins).Assembly.Location);
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Runs one plugin job in its own process, so a crashing plugin cannot take the studio down.
    /// Returns the result file: the parameter list, the snapshot, the editor reply, or the
    /// rendered WAV. A failed worker's message becomes the exception; cancelling ends the worker.
    /// </summary>
    public static async Task<string> RunIsolatedAsync(PluginJob job, string folder, CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(folder);
        // A fresh GUID per job keeps request and result names apart when several jobs share one
        // folder.
        string id = Guid.NewGuid().ToString("N"), request = Path.Combine(folder, ".plugin-job-" + id + ".json"), result = Path.Combine(folder, ".plugin-result-" + id + ".json");
        File.WriteAllText(request, JsonSerializer.Serialize(job));
        try
        {
            using var process = Process.Start(Worker(job.OpenEditor ? "--vst-editor" : "--vst-worker", request, result)) ?? throw new InvalidOperationException("The plugin worker could not start.");
            try { await process.WaitForExitAsync(cancellation); }
            catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } throw; }
            // After a nonzero exit, the result file's text, if one exists, becomes the error
            // message; otherwise the exit code is reported.
            if (process.ExitCode != 0) throw new InvalidOperationException(File.Exists(result) ? File.ReadAllText(result) : "The plugin worker failed (exit code " + process.ExitCode + ").");
            return job.OpenEditor || job.InspectOnly || job.SnapshotOnly ? result : job.Output;
        }
        finally { try { File.Delete(request); } catch (IOException) { } }
    }

    /// <summary>The --vst-worker side of RunIsolatedAsync: inspect, snapshot or render, in this process.</summary>
    public static void RunWorker(PluginJob job, string output)
    {
        nint context = NativeVst.Open(job.Module, job.Bpm, job.Midi != null, job.StateBase64, job.Parameters);
        try
        {
            if (job.InspectOnly) { File.WriteAllText(output, JsonSerializer.Serialize(NativeVst.Parameters(context))); return; }
            if (job.SnapshotOnly) { File.WriteAllText(output, JsonSerializer.Serialize(new { StateBase64 = PluginState.Save(context) })); return; }
            if (job.Output == "") throw new InvalidDataException("Choose where the plugin audio goes.");
            float[] source; int frames;
            if (job.Midi != null)
            {
                job.Midi.Validate();
                // Frames are beats × 60 / BPM × 48000, rounded up. For example, 8 beats at 120 BPM
                // gives 4 s, which is 192000 frames of silent stereo input.
                frames = (int)Math.Ceiling(job.Midi.Beats * 60 / job.Bpm * 48000); source = new float[frames * 2];
            }
            else
            {
                var sourceClip = new AudioTrack { File = job.Input, SourceIn = job.SourceIn, SourceOut = job.SourceOut };
                // A SourceOut of 0 or less is taken as unset, so the file is inspected first.
                if (sourceClip.SourceOut <= 0) AudioFiles.Inspect(sourceClip);
                var clip = SignalResampling.ToRate(ClipAudio.Load(sourceClip), 48000);
                frames = clip.Frames; source = new float[frames * 2];
                for (int i = 0; i < frames; i++)
                {
                    source[i * 2] = clip.Samples[i * clip.Channels];
                    // Math.Min picks channel 0 for both sides of a mono source. With more than two
                    // channels, only the first two are used.
                    source[i * 2 + 1] = clip.Samples[i * clip.Channels + Math.Min(1, clip.Channels - 1)];
                }
            }
            // The reported latency is run past and dropped, and up to a second of tail is kept.
            int latency = Math.Max(0, NativeVst.valvalin_vst_latency(context)), total = frames + latency + 48000;
            var rendered = new float[total * 2]; var input = new float[1024]; var block = new float[1024];
            // Each note yields an on event and an off event at frames rounded from its start and
            // end beats. Ordering by frame and then false before true sends an off ahead of an on
            // at the same frame, so a repeated note is released before it restarts.
            var events = (job.Midi?.Notes ?? []).SelectMany(n => new[] { (Frame: (long)Math.Round(n.Beat * 60 / job.Bpm * 48000), Note: n, On: true), (Frame: (long)Math.Round((n.Beat + n.Length) * 60 / job.Bpm * 48000), Note: n, On: false) }).OrderBy(e => e.Frame).ThenBy(e => e.On).ToList();
            for (int at = 0; at < total; at += 512)
            {
                int n = Math.Min(512, total - at);
                // Blocks past the source length feed zeros, which run through the latency and the
                // tail.
                Array.Clear(input); if (at < frames) Array.Copy(source, at * 2, input, 0, Math.Min(n, frames - at) * 2);
                // Offsets are relative to the block start; a note at frame 1030 goes out in the
                // block at 1024 with offset 6.
                foreach (var e in events.Where(e => e.Frame >= at && e.Frame < at + n)) NativeVst.Note(context, (int)(e.Frame - at), e.Note, e.On);
                // The time argument is the block start; the block at frame 24576 passes 0.512 s.
                NativeVst.Process(context, input, null, block, n, at / 48000.0, job.Bpm);
                Array.Copy(block, 0, rendered, at * 2, n * 2);
            }
            int end = total;
            while (end > latency + frames && Math.Abs(rendered[end * 2 - 1]) < 1e-5 && Math.Abs(rendered[end * 2 - 2]) < 1e-5) end--;
            // The first latency frames are the plugin's delay and are cut. With latency 64 and end
            // 100000, frames 64 to 99999 are written.
            new ClipAudio(rendered[(latency * 2)..(end * 2)], 48000, 2).Write(job.Output);
            File.WriteAllText(output, job.Output);
        }
        finally { NativeVst.valvalin_vst_close(context); }
    }

    /// <summary>
    /// A blank module gets a generic label. The bundled rack, compared as full paths ignoring case,
    /// gets its own name. Otherwise the result is the file or bundle name without extension, with
    /// trailing slashes trimmed first so a folder path still yields its name.
    /// </summary>
    public static string DisplayIdentity(string module) =>
        string.IsNullOrWhiteSpace(module) ? "VST3 plugin"
        : Path.GetFullPath(module).Equals(Path.GetFullPath(StandalonePlugins.OriginalRack), StringComparison.OrdinalIgnoreCase) ? "VALVALIN Original"
        : Path.GetFileNameWithoutExtension(module.TrimEnd('/', '\\'));
}

/// <summary>The --verify-vst self-check of one module through the isolated jobs and a live chain.</summary>
public static class VstVerification
{
    public static async Task RunAsync(string folder, string module)
    {
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        void Check(bool pass, string name) { if (!pass) throw new InvalidOperationException("FAIL: " + name); checks.Add(name); }
        // A null deserialization becomes an empty list, which passes the All check below with
        // nothing to test.
        var parameters = JsonSerializer.Deserialize<List<PluginParameter>>(File.ReadAllText(await VstPlugins.RunIsolatedAsync(new PluginJob { Module = module, InspectOnly = true }, folder))) ?? [];
        Check(parameters.All(p => double.IsFinite(p.Value) && p.Value is >= 0 and <= 1), "Isolated worker lists normalized parameters");
        using (var snapshot = JsonDocument.Parse(File.ReadAllText(await VstPlugins.RunIsolatedAsync(new PluginJob { Module = module, SnapshotOnly = true }, folder))))
        {
            string state = snapshot.RootElement.GetProperty("StateBase64").GetString() ?? "";
            PluginState.Validate(state);
            Check(true, "Isolated worker returns a valid state snapshot");
        }
        string tone = Path.Combine(folder, "vst-source.wav"), rendered = Path.Combine(folder, "vst-render.wav");
        // One second of a 440 Hz sine at amplitude 0.2, mono, 48000 frames.
        new ClipAudio(Enumerable.Range(0, 48000).Select(i => (float)(.2 * Math.Sin(2 * Math.PI * 440 * i / 48000.0))).ToArray(), 48000, 1).Write(tone);
        // SourceOut = 1 is above 0, so the worker uses it as given instead of inspecting the file.
        await VstPlugins.RunIsolatedAsync(new PluginJob { Module = module, Input = tone, SourceOut = 1, Output = rendered }, folder);
        var audio = ClipAudio.Load(NextStudioVerification.AudioTrack(rendered));
        // The bounds follow from the render: 48000 source frames plus at most 48000 frames of kept
        // tail, with the latency already dropped.
        Check(audio.Frames is >= 48000 and <= 96000 && audio.Samples.All(float.IsFinite), "Rendered audio keeps the source length, a bounded tail and finite samples");
        using (var chain = new LivePluginChain(new LivePluginSettings { Slots = [new LivePluginSlot { Module = module }] }, true))
        {
            chain.Prepare();
            // Holds two values per frame for the 512 frames passed to Process.
            var block = Enumerable.Repeat(.1f, 1024).ToArray();
            chain.Process(block, 512);
            Check(chain.Error == null && chain.LatencySamples >= 0 && block.All(float.IsFinite), "Live chain worker processes a block: " + (chain.Error ?? "ok"));
        }
        File.WriteAllText(Path.Combine(folder, "vst-verification.json"), JsonSerializer.Serialize(new { module = VstPlugins.DisplayIdentity(module), parameterCount = parameters.Count, checkCount = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
