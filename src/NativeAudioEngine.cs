/*
 * Renders a session's mix to a WAV file in stages and reports loudness before and after mastering.
 * The session mixer feeds a loudness meter and a 48 kHz float temp file. A look-ahead limiter with
 * normalization gain then writes a second temp file, which is resampled and re-measured when
 * another rate is chosen. A final pass trims, quantizes with optional dither and checks the true
 * peak before the last temp file is moved onto the target. Stems repeats the render once per lane
 * on a cloned, muted session, and StudioIdentity maps a title to two colours and a label by
 * keyword.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Valvalin;

/// <summary>
/// NormalizationDb is the clamped gain applied before limiting; PeakProtectionDb is the level of
/// the final trim factor, which cannot exceed 1, so it is zero or negative.
/// </summary>
public sealed record StudioExportResult(LoudnessReport Before, LoudnessReport After, int Rate, int Bits, double NormalizationDb, double PeakProtectionDb, string File);

public sealed record LoudnessAnalysis(LoudnessReport Report, double[] History);

public static class StudioExport
{
    /// <summary>
    /// Same pass as AnalyzeDetailed, keeping only the report and dropping the history.
    /// </summary>
    public static LoudnessReport Analyze(Session session, Action<double>? progress = null, CancellationToken cancellation = default) => AnalyzeDetailed(session, progress, cancellation).Report;
    public static LoudnessAnalysis AnalyzeDetailed(Session session, Action<double>? progress = null, CancellationToken cancellation = default)
    {
        if (session.Duration <= 0 || session.Duration > 7200) throw new InvalidOperationException("Analyze a session up to two hours.");
        using var mixer = new SessionMixer(session, 0, true);
        var meter = new LoudnessMeter();
        var block = new float[8192]; long read = 0; int n;
        while ((n = mixer.Read(block, 0, block.Length)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            meter.Push(block.AsSpan(0, n));
            // Samples are interleaved stereo, so each pair is one frame: 8192 samples advance read
            // by 4096. Progress divides by the expected frame count, e.g. 2,880,000 frames for a
            // 60 s session.
            read += n / 2;
            progress?.Invoke(read / (session.Duration * 48000));
        }
        return new(meter.Report(), meter.History());
    }

    public static StudioExportResult Render(Session session, string path, ExportOptions settings, Action<double>? progress = null, CancellationToken cancellation = default)
    {
        // Works on a copy of the six option values, so the caller's object is not changed by
        // validation or by this method.
        settings = new ExportOptions { Rate = settings.Rate, Bits = settings.Bits, Master = settings.Master, Dither = settings.Dither, TargetLufs = settings.TargetLufs, CeilingDb = settings.CeilingDb };
        settings.Validate();
        if (session.Duration <= 0 || session.Duration > 7200) throw new InvalidOperationException("Export a session between zero and two hours.");
        // The largest working file is duration × max(48000, rate) × 2 channels × 4 bytes, which
        // must fit a 32-bit RIFF size with 4096 bytes spare. Two hours at 48 kHz is 2,764,800,000
        // bytes and passes; at 96 kHz it is 5,529,600,000 and is rejected.
        if (session.Duration * Math.Max(48000, settings.Rate) * 2 * sizeof(float) > uint.MaxValue - 4096) throw new InvalidOperationException("This rate and duration exceed the RIFF WAV working-container limit. Choose 48 kHz or export a shorter session.");
        string target = Path.GetFullPath(path);
        // Every source path the session references is normalized and compared case-insensitively
        // with the target. Empty entries are filtered first because Path.GetFullPath throws on an
        // empty string.
        foreach (var track in session.Tracks)
            foreach (var original in new[] { track.File, track.OriginalFile }.Concat(track.RetainedFiles).Concat(InstrumentMedia.Samples(track.Midi).Select(s => s.File)).Where(s => s != ""))
                if (Path.GetFullPath(original).Equals(target, StringComparison.OrdinalIgnoreCase)) throw new IOException("Export to a new file; original audio cannot be replaced.");
        string folder = Path.GetDirectoryName(target)!; Directory.CreateDirectory(folder);
        var owned = new List<string>();
        // Temp files sit in the target's folder so the final File.Move stays on one volume. Each
        // name is recorded so the finally block can delete it.
        string Temp(string label) { string t = Path.Combine(folder, $".valvalin-{Guid.NewGuid():N}-{label}.wav"); owned.Add(t); return t; }
        try
        {
            string mix = Temp("mix"), limited = Temp("limited"), final = Temp("final");
            // frames is the expected 48 kHz frame count and is used only to scale progress.
            var meter = new LoudnessMeter(); var block = new float[8192]; long frames = (long)Math.Round(session.Duration * 48000), read = 0;
            // First pass: the raw mix is written to a float file and metered, covering 0–35% of
            // progress.
            using (var mixer = new SessionMixer(session, 0, true))
            using (var writer = new NAudio.Wave.WaveFileWriter(mix, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
                while (mixer.Read(block, 0, block.Length) is var count and > 0)
                { cancellation.ThrowIfCancellationRequested(); meter.Push(block.AsSpan(0, count)); writer.WriteSamples(block, 0, count); read += count / 2; progress?.Invoke(.35 * read / frames); }
            var beforeReport = meter.Report();
            // Normalization gain is target minus measured loudness, clamped to −48…+24 dB. For
            // example, target −14 with −20 measured gives +6 dB, about ×1.995. If mastering is off
            // or no integrated value exists, the gain is 0, so linear becomes 1.
            double gain = settings.Master && beforeReport.IntegratedLufs is double before ? Math.Clamp(settings.TargetLufs - before, -48, 24) : 0;
            double linear = Math.Pow(10, gain / 20), ceiling = Math.Pow(10, settings.CeilingDb / 20);
            var after = new LoudnessMeter();
            using (var reader = new NAudio.Wave.AudioFileReader(mix)) using (var writer = new NAudio.Wave.WaveFileWriter(limited, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)))
            {
                // Second pass runs the look-ahead limiter from the mix file into the limited file
                // and meters the result, covering 35–65% of progress. When mastering is off, the
                // limiter still multiplies by linear, which is 1.
                var look = new LookAhead(reader, linear, ceiling, settings.Master); read = 0;
                while (look.Read(block, 0, block.Length) is var count and > 0)
                { cancellation.ThrowIfCancellationRequested(); writer.WriteSamples(block, 0, count); after.Push(block.AsSpan(0, count)); read += count / 2; progress?.Invoke(.35 + .30 * read / frames); }
            }
            var afterReport = after.Report();
            string mastered = limited;
            double peak = Math.Pow(10, afterReport.TruePeakDb / 20);
            // Resampling can introduce intersample peaks above the limiter's sampled target, so adaptive
            // rates are re-measured and re-trimmed before the destructive replacement.
            if (settings.Rate != 48000)
            {
                mastered = Temp("resampled");
                using (var source = new NAudio.Wave.AudioFileReader(limited))
                {
                    var converter = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(source, settings.Rate);
                    using var writer = new NAudio.Wave.WaveFileWriter(mastered, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(settings.Rate, 2));
                    var adaptiveMeter = new TruePeakMeter(); long adaptiveFrames = (long)Math.Round(session.Duration * settings.Rate), adaptive = 0;
                    while (adaptive < adaptiveFrames)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // need counts samples, capped by the block and by the remaining frames ×
                        // 2. A short read is zero-padded, so the file holds exactly duration ×
                        // rate frames, e.g. 441,000 for 10 s at 44.1 kHz.
                        int need = (int)Math.Min(block.Length, (adaptiveFrames - adaptive) * 2);
                        int produced = converter.Read(block, 0, need);
                        if (produced < need) Array.Clear(block, produced, need - produced);
                        writer.WriteSamples(block, 0, need);
                        for (int i = 0; i + 1 < need; i += 2) adaptiveMeter.Push(block[i], block[i + 1]);
                        adaptive += need / 2; progress?.Invoke(.65 + .15 * adaptive / adaptiveFrames);
                    }
                    // The resampled signal's true peak replaces the limiter's measurement for the
                    // trim below.
                    peak = adaptiveMeter.CompletedPeak();
                }
            }
            // Integer PCM clamps at full scale, so an unmastered mix that peaks above 1.0 would
            // clip and is refused instead.
            if (!settings.Master && settings.Bits != 32 && peak > 1)
                throw new IOException("This unmastered mix exceeds integer PCM headroom. Choose 32-bit float, lower mix levels, or export a protected master.");
            // The trim puts the peak 0.05 dB under the ceiling and never boosts. With a −1 dB
            // ceiling and a 0.95 peak, the ceiling term is 10^(−1.05/20) ≈ 0.8861, giving a trim
            // of about 0.933.
            double trim = settings.Master && peak > 0 ? Math.Min(1, Math.Pow(10, (settings.CeilingDb - .05) / 20) / peak) : 1;
            // The fixed seed makes the dither noise identical from one export to the next.
            var peakMeter = new TruePeakMeter(); var random = new Random(71219); long finalWritten = 0, finalFrames = (long)Math.Round(session.Duration * settings.Rate);
            using (var reader = new NAudio.Wave.AudioFileReader(mastered))
            using (var writer = new NAudio.Wave.WaveFileWriter(final, settings.Bits == 32 ? NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(settings.Rate, 2) : new NAudio.Wave.WaveFormat(settings.Rate, settings.Bits, 2)))
            {
                // The byte buffer is sized for the widest integer format of 3 bytes per sample.
                var bytes = new byte[block.Length * 3];
                while (reader.Read(block, 0, block.Length) is var count and > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    for (int i = 0; i < count; i++) block[i] = (float)(block[i] * trim);
                    if (settings.Bits == 32) writer.WriteSamples(block, 0, count);
                    else
                    {
                        // maximum is 2^(bits−1): 32768 at 16 bits, so samples clamp to
                        // −32768…32767.
                        int bytesEach = settings.Bits / 8, maximum = 1 << (settings.Bits - 1);
                        for (int i = 0; i < count; i++)
                        {
                            // The difference of two uniform draws gives triangular noise spanning
                            // ±1 LSB, scaled into float range.
                            double noise = settings.Dither ? (random.NextDouble() - random.NextDouble()) / maximum : 0;
                            int sample = (int)Math.Clamp(Math.Round((block[i] + noise) * maximum), -maximum, maximum - 1);
                            // The block is overwritten with the quantized value, so the peak meter
                            // measures exactly what was written.
                            block[i] = (float)sample / maximum;
                            // Bytes are taken low byte first from the two's-complement int; −1 at
                            // 16 bits becomes 0xFF, 0xFF.
                            for (int j = 0; j < bytesEach; j++) bytes[i * bytesEach + j] = (byte)(sample >> j * 8);
                        }
                        writer.Write(bytes, 0, count * bytesEach);
                    }
                    for (int i = 0; i < count; i += 2) peakMeter.Push(block[i], block[i + 1]);
                    finalWritten += count / 2; progress?.Invoke(.8 + .2 * finalWritten / finalFrames);
                }
            }
            double finalPeak = MusicAnalysis.Db(peakMeter.CompletedPeak());
            // Transactional safety: every analysis and rendering step above wrote only a temporary file.
            if (settings.Master && finalPeak > settings.CeilingDb + .005) throw new IOException("Reconstructed peak protection could not meet the selected ceiling; no export replaced your file.");
            // A last cancellation check comes before the overwriting move, so a cancel never
            // leaves a partly replaced target.
            cancellation.ThrowIfCancellationRequested(); File.Move(final, target, true);
            double afterGain = MusicAnalysis.Db(trim);
            // The trim scales every sample uniformly, so afterGain is added to each loudness and
            // sample-peak figure. The true peak uses the value measured on the final file.
            var reportAfter = afterReport with { IntegratedLufs = afterReport.IntegratedLufs + afterGain, MaxMomentaryLufs = afterReport.MaxMomentaryLufs + afterGain, MaxShortTermLufs = afterReport.MaxShortTermLufs + afterGain, SamplePeakDb = afterReport.SamplePeakDb + afterGain, TruePeakDb = finalPeak };
            return new(beforeReport, reportAfter, settings.Rate, settings.Bits, gain, afterGain, target);
        }
        finally { foreach (string f in owned) try { File.Delete(f); } catch { /* The destructive file has already been moved if successful. */ } }
    }

    /// <summary>
    /// Delays audio by 240 frames and derives gain from the loudest gained peak among the current
    /// frame and the 240 after it. Attack is instant and release is smooth.
    /// </summary>
    sealed class LookAhead(NAudio.Wave.ISampleProvider source, double gain, double ceiling, bool enabled) : NAudio.Wave.ISampleProvider
    {
        /// <summary>
        /// The left and right ring buffers hold the current frame plus the look-ahead, indexed by
        /// frame number mod 241.
        /// </summary>
        const int Ahead = 240, Size = Ahead + 1;
        readonly float[] cache = new float[8192], left = new float[Size], right = new float[Size];
        /// <summary>
        /// Deque storage is addressed by head and tail mod 512. The window never holds more than
        /// 241 entries, so 512 slots cannot overlap.
        /// </summary>
        readonly long[] indexes = new long[512];
        readonly double[] peaks = new double[512];
        int cacheAt, cacheCount, head, tail;
        long loaded, emitted;
        bool initialized, ended;
        double envelope = 1;
        public NAudio.Wave.WaveFormat WaveFormat => source.WaveFormat;
        bool Next(out float l, out float r)
        {
            if (cacheAt >= cacheCount) { cacheCount = source.Read(cache, 0, cache.Length); cacheAt = 0; }
            // Fewer than two remaining samples cannot form a stereo frame, so the source counts as
            // exhausted.
            if (cacheCount - cacheAt < 2) { l = r = 0; return false; }
            l = cache[cacheAt++]; r = cache[cacheAt++]; return true;
        }
        bool Fill()
        {
            if (!Next(out float l, out float r)) { ended = true; return false; }
            int slot = (int)(loaded % Size); left[slot] = l; right[slot] = r;
            double peak = Math.Max(Math.Abs(l), Math.Abs(r)) * gain;
            // A monotonic deque yields the maximum target over the next 241 frames in O(1) time.
            while (tail > head && peaks[(tail - 1) % 512] <= peak) tail--;
            indexes[tail % 512] = loaded; peaks[tail % 512] = peak; tail++;
            loaded++; return true;
        }
        public int Read(float[] output, int offset, int count)
        {
            // Preloads 241 frames before the first output so the first emitted frame already sees
            // its full look-ahead.
            if (!initialized) { for (int i = 0; i <= Ahead && !ended; i++) Fill(); initialized = true; }
            int written = 0;
            // written + 1 < count leaves room for a whole left/right pair.
            while (written + 1 < count && emitted < loaded)
            {
                while (head < tail && indexes[head % 512] < emitted) head++;
                // If the peak exceeds the ceiling, the target gain is ceiling / peak; a peak of
                // 1.5 against 0.891 gives about 0.594.
                double peak = head < tail ? peaks[head % 512] : 0, target = enabled && peak > ceiling ? ceiling / peak : 1;
                // Intersample peaks are still a destructive post-limiter hazard. Smooth release keeps
                // gain reduction attack-aware without introducing audible release clicks.
                envelope = target < envelope ? target : Math.Min(target, envelope + (1 - envelope) * .0003);
                int slot = (int)(emitted % Size);
                output[offset + written++] = (float)(left[slot] * gain * envelope);
                output[offset + written++] = (float)(right[slot] * gain * envelope);
                emitted++;
                // Loading one frame per emitted frame keeps the look-ahead window full until the
                // source ends.
                if (!ended) Fill();
                // Subtracting a multiple of 512 from both counters keeps their mod-512 slots the
                // same while stopping growth; a head of 1030 drops 1024.
                if (head > 1024) { int drop = head / 512 * 512; head -= drop; tail -= drop; }
            }
            return written;
        }
    }

    /// <summary>
    /// Tracks are grouped by LaneKey. Each group is rendered unmastered from a clone in which all
    /// other lanes are muted and solo, routing, sends and the master chain are removed.
    /// </summary>
    public static List<string> Stems(Session session, string folder, ExportOptions options, Action<double>? progress = null, CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(folder); var result = new List<string>();
        var groups = session.Tracks.GroupBy(t => t.LaneKey).ToArray();
        for (int i = 0; i < groups.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            var clone = ProjectStore.Clone(session);
            foreach (var t in clone.Tracks) { t.Solo = false; t.Mute |= t.LaneKey != groups[i].Key; t.OutputBus = ""; t.Sends.Clear(); }
            clone.Buses.Clear(); clone.MasterEffects = new(); clone.MasterPlugins = new(); clone.MasterSidechainLane = "";
            // Invalid file-name characters become '_' and names are cut to 70 characters.
            string name = string.Concat(groups[i].First().Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)); if (name.Length > 70) name = name[..70];
            // Files are numbered with two digits. If the name is taken, six hex characters from a
            // new GUID are appended rather than overwriting.
            string output = Path.Combine(folder, $"{i + 1:00}-{name}.wav"); if (File.Exists(output)) output = Path.Combine(folder, $"{i + 1:00}-{name}-{Guid.NewGuid().ToString("N")[..6]}.wav");
            // With mastering off, Render refuses integer bit depths for any stem that peaks above
            // full scale.
            var selected = new ExportOptions { Rate = options.Rate, Bits = options.Bits, Dither = options.Dither, Master = false };
            // Each stem's progress p in 0…1 maps to (i + p) / count. The callback runs inside the
            // synchronous Render call, so it reads the current i.
            Render(clone, output, selected, p => progress?.Invoke((i + p) / groups.Length), cancellation); result.Add(output);
        }
        return result;
    }
}

public static class StudioIdentity
{
    /// <summary>
    /// Checks run in order and the first match wins, so "PITCH MIX" gets the voice palette. An
    /// unmatched title falls through to the default pair.
    /// </summary>
    public static (System.Windows.Media.Color A, System.Windows.Media.Color V, string Title) Palette(string title)
    {
        string t = title.ToUpperInvariant();
        if (t.Contains("PITCH") || t.Contains("VOICE")) return (System.Windows.Media.Color.FromRgb(255, 133, 199), System.Windows.Media.Color.FromRgb(138, 112, 255), "VOICE / PRISM");
        if (t.Contains("BEAT") || t.Contains("DRUM")) return (System.Windows.Media.Color.FromRgb(255, 179, 96), System.Windows.Media.Color.FromRgb(242, 94, 146), "RHYTHM / PULSE");
        if (t.Contains("SYNTH") || t.Contains("SAMPLE") || t.Contains("MIDI") || t.Contains("KEYS")) return (System.Windows.Media.Color.FromRgb(165, 146, 255), System.Windows.Media.Color.FromRgb(72, 210, 255), "INSTRUMENT / AURORA");
        if (t.Contains("MASTER") || t.Contains("RELEASE") || t.Contains("DELIVERY")) return (System.Windows.Media.Color.FromRgb(255, 216, 141), System.Windows.Media.Color.FromRgb(197, 126, 239), "DELIVERY / GOLDEN HOUR");
        if (t.Contains("MIX") || t.Contains("SIGNAL")) return (System.Windows.Media.Color.FromRgb(77, 220, 250), System.Windows.Media.Color.FromRgb(92, 246, 194), "MIX / CURRENT");
        if (t.Contains("ORIGIN") || t.Contains("MUSE") || t.Contains("LIBRARY")) return (System.Windows.Media.Color.FromRgb(186, 150, 255), System.Windows.Media.Color.FromRgb(255, 162, 205), "CREATE / NEBULA");
        return (System.Windows.Media.Color.FromRgb(86, 243, 221), System.Windows.Media.Color.FromRgb(174, 126, 255), "VALVALIN / SOUND IN MOTION");
    }
}
