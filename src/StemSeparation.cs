/*
 * Splits a clip into vocals, drums, bass and other stems and writes each to its own stereo float
 * WAV. It reads the clip as interleaved stereo at 44.1 kHz, then computes a short-time spectrum in
 * blocks of 128 frames with 64 frames of context on each side. Each of four ONNX sessions turns
 * the magnitude spectrum into a mask. The masks become squared-ratio weights that are inverted by
 * overlap-add and normalised by the summed squared window. The other stem is then replaced by the
 * residual, so the four stems add up to the input. Output goes to partial files that are renamed
 * only on success; on failure or cancellation the files and the folder are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Valvalin;

/// <summary>Separates a selected stereo 44.1 kHz clip into four stems using spectrogram masks from four ONNX models.</summary>
public static class StemSeparation
{
    /// <summary>
    /// FFT size 4096 with hop 1024 gives four-fold overlap, and Bins = 4096/2+1 = 2049. Chunk is
    /// the number of frames written per block, and Context is the extra frames on each side fed to
    /// the models.
    /// </summary>
    const int N = 4_096, Hop = 1_024, Bins = N / 2 + 1, Chunk = 128, Context = 64;
    public static readonly string[] Names = { "vocals", "drums", "bass", "other" };
    public static readonly string Models = Path.Combine(AppContext.BaseDirectory, "StemModels");

    public static List<string> Separate(AudioTrack track, string folder, Action<double>? progress = null, CancellationToken cancellation = default)
    {
        double duration = track.Duration;
        if (duration is <= 0 or > 600) throw new InvalidOperationException("Separate a selected clip up to ten minutes long.");
        foreach (var n in Names) if (!File.Exists(Path.Combine(Models, n + ".onnx"))) throw new FileNotFoundException("The stem models are missing. Install the full signed VALVALIN update.");
        // Interleaved stereo buffer: a 2.5 s clip gives 110250 frames and 220500 floats. Samples
        // the source cannot supply stay zero.
        int frames = (int)Math.Round(duration * 44_100); var input = new float[checked(frames * 2)];
        using (var source = new AudioFileReader(track.File))
        {
            source.CurrentTime = TimeSpan.FromSeconds(track.SourceIn);
            ISampleProvider p = source; if (p.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
            if (p.WaveFormat.Channels != 2) throw new InvalidDataException("Separate mono or stereo audio.");
            if (p.WaveFormat.SampleRate != 44_100) p = new WdlResamplingSampleProvider(p, 44_100);
            for (int offset = 0, count; offset < input.Length && (count = p.Read(input, offset, Math.Min(65_536, input.Length - offset))) > 0;) { cancellation.ThrowIfCancellationRequested(); offset += count; }
            if (input.Any(v => !float.IsFinite(v))) throw new InvalidDataException("Audio contains invalid samples.");
        }
        // At least one full 4096-sample window (about 0.093 s) is required.
        if (frames < N) throw new InvalidDataException("Choose at least a tenth of a second of audio.");
        string target = Path.Combine(Path.GetFullPath(folder), "Separated-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(target);
        string[] temporary = Names.Select(n => Path.Combine(target, n + ".partial.wav")).ToArray();
        var finals = Names.Select(n => Path.Combine(target, n + ".wav")).ToList();
        var writers = new List<WaveFileWriter>(); var sessions = new List<InferenceSession>(); var done = false;
        try
        {
            using var options = new SessionOptions { IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4), InterOpNumThreads = 1, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            // Sessions and writers grow together, so temporary[writers.Count] is the path for the
            // current name and indexes stay aligned with Names.
            foreach (var n in Names) { cancellation.ThrowIfCancellationRequested(); sessions.Add(new InferenceSession(Path.Combine(Models, n + ".onnx"), options)); writers.Add(new WaveFileWriter(temporary[writers.Count], WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2))); }
            // Periodic Hann window. Frames are centred at k*Hop, so 110250 samples give
            // 110250/1024+1 = 108 frames.
            var window = Enumerable.Range(0, N).Select(i => (float)(.5 - .5 * Math.Cos(Math.PI * 2 * i / N))).ToArray(); int frameCount = frames / Hop + 1;
            var block = new Complex[N];
            for (int firstFrame = 0; firstFrame < frameCount; firstFrame += Chunk)
            {
                // Example: with firstFrame 128 and frameCount 300, start = 64, end = 300 and
                // localCount = 236.
                cancellation.ThrowIfCancellationRequested(); int start = Math.Max(0, firstFrame - Context), end = Math.Min(frameCount, firstFrame + Chunk + Context), localCount = end - start;
                // Flattened as [channel][bin][frame], where 4098 = 2 * Bins.
                var real = new float[4_098 * localCount]; var imaginary = new float[real.Length]; var magnitude = new float[real.Length];
                // Reflects out-of-range indices without repeating the edge sample: -3 becomes 3
                // and frames+1 becomes frames-3. The loop repeats until the index is in range.
                int Mirror(int sample) { while (sample < 0 || sample >= frames) sample = sample < 0 ? -sample : 2 * frames - 2 - sample; return sample; }
                for (int channel = 0; channel < 2; channel++) for (int frame = 0; frame < localCount; frame++)
                {
                    for (int i = 0; i < N; i++) { block[i].X = input[Mirror((start + frame) * Hop + i - N / 2) * 2 + channel] * window[i]; block[i].Y = 0; }
                    FastFourierTransform.FFT(true, (int)Math.Log2(N), block);
                    // NAudio's forward transform divides by N, so multiplying by N restores the
                    // unscaled spectrum. The inverse step later divides by N again.
                    for (int bin = 0; bin < Bins; bin++) { int q = (channel * Bins + bin) * localCount + frame; real[q] = block[bin].X * N; imaginary[q] = block[bin].Y * N; magnitude[q] = MathF.Sqrt(real[q] * real[q] + imaginary[q] * imaginary[q]); }
                }
                // Shape [1, 2, Bins, frames] matches the flattened layout above.
                var tensor = new DenseTensor<float>(magnitude, new[] { 1, 2, Bins, localCount });
                var masks = new float[4][];
                using (var run = new RunOptions())
                using (cancellation.Register(() => run.Terminate = true))
                {
                    for (int source = 0; source < 4; source++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        using var result = sessions[source].Run(new[] { NamedOnnxValue.CreateFromTensor(sessions[source].InputMetadata.Keys.Single(), tensor) }, sessions[source].OutputMetadata.Keys.ToArray(), run);
                        masks[source] = result.First().AsTensor<float>().ToArray();
                        // Each mask must match the spectrogram element for element.
                        if (masks[source].Length != real.Length || masks[source].Any(v => !float.IsFinite(v))) throw new InvalidDataException("A stem model returned an invalid spectrogram.");
                    }
                }
                // Only the chunk's own 128 frames produce output; context frames only inform the
                // models. For firstFrame 128 this is samples 131072 to 262144.
                int outputStart = firstFrame * Hop, outputEnd = Math.Min(frames, (firstFrame + Chunk) * Hop), count = outputEnd - outputStart;
                // Happens when frames is an exact multiple of 128*1024, which leaves a final chunk
                // starting at the end of the audio.
                if (count <= 0) break;
                var output = Enumerable.Range(0, 4).Select(_ => new float[count * 2]).ToArray();
                var norm = new double[count];
                // A window spans ±2 hops, so frames up to two outside the chunk still overlap its
                // samples.
                for (int frame = Math.Max(0, firstFrame - 2); frame < Math.Min(frameCount, firstFrame + Chunk + 2); frame++)
                {
                    // first is the chunk-relative index of the frame's first sample; the loops
                    // clip negative and overflowing positions.
                    int local = frame - start, first = frame * Hop - N / 2 - outputStart;
                    // Accumulates the squared window because the window is applied at both
                    // analysis and synthesis.
                    for (int i = Math.Max(0, -first); i < N && first + i < count; i++) norm[first + i] += window[i] * window[i];
                    for (int channel = 0; channel < 2; channel++) for (int source = 0; source < 4; source++)
                    {
                        Array.Clear(block);
                        for (int bin = 0; bin < Bins; bin++)
                        {
                            int q = (channel * Bins + bin) * localCount + local; double sum = 0; for (int i = 0; i < 4; i++) { double v = Math.Max(0f, masks[i][q]); sum += v * v; }
                            // Weight is mask² divided by the sum of all four masks squared, with
                            // negative values clamped to 0. Masks of 0.6 and 0.8 give 0.36 and
                            // 0.64. A bin where every mask is near zero goes entirely to other.
                            double v2 = Math.Max(0f, masks[source][q]); double w = sum > 1e-20 ? v2 * v2 / sum : source == 3 ? 1 : 0;
                            block[bin].X = (float)(real[q] * w); block[bin].Y = (float)(imaginary[q] * w);
                            // Conjugate symmetry makes the inverse real. Bins 0 and N/2 have no
                            // mirror.
                            if (bin is > 0 and < N / 2) { block[N - bin].X = block[bin].X; block[N - bin].Y = -block[bin].Y; }
                        }
                        FastFourierTransform.FFT(false, (int)Math.Log2(N), block);
                        for (int i = Math.Max(0, -first); i < N && first + i < count; i++) output[source][(first + i) * 2 + channel] += block[i].X / N * window[i];
                    }
                }
                // Positions with no window coverage are set to zero instead of being divided.
                for (int source = 0; source < 4; source++) for (int i = 0; i < count; i++) { float inverse = (float)(norm[i] > 1e-10 ? 1 / norm[i] : 0); output[source][i * 2] *= inverse; output[source][i * 2 + 1] *= inverse; }
                // Other becomes the residual, so the four stems sum exactly to the input samples.
                for (int i = 0; i < count * 2; i++) output[3][i] = input[outputStart * 2 + i] - output[0][i] - output[1][i] - output[2][i];
                for (int source = 0; source < 4; source++) writers[source].WriteSamples(output[source], 0, output[source].Length);
                // Reaches 1 on the last written chunk, since its outputEnd is clamped to frames.
                progress?.Invoke((double)outputEnd / frames);
            }
            // Disposing finalises the WAV headers and closes the files before the rename. Clearing
            // stops the finally block from disposing them twice.
            foreach (var writer in writers) writer.Dispose(); writers.Clear();
            cancellation.ThrowIfCancellationRequested();
            for (int source = 0; source < 4; source++) File.Move(temporary[source], finals[source]);
            done = true; return finals;
        }
        catch (OnnxRuntimeException) when (cancellation.IsCancellationRequested) { throw new OperationCanceledException(cancellation); }
        finally
        {
            foreach (var writer in writers) writer.Dispose();
            foreach (var session in sessions) session.Dispose();
            // Removes partial and any already renamed files, then the folder only if it is empty.
            // Errors during cleanup are ignored.
            if (!done) { foreach (var n in temporary.Concat(finals)) try { File.Delete(n); } catch { } try { Directory.Delete(target, false); } catch { } }
        }
    }
}
