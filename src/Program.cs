using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.MediaFoundation;
using UiColor = System.Windows.Media.Color;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Orientation = System.Windows.Controls.Orientation;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using RichTextBox = System.Windows.Controls.RichTextBox;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using TextBox = System.Windows.Controls.TextBox;

namespace Valvalin;

/// <summary>
/// In-place radix-2 Cooley-Tukey transform; the length must be a power of two, because the
/// bit-reversal and butterfly loops assume it and otherwise leave data unordered or partly
/// transformed.
/// </summary>
static class SpectralTransform {
    public static void Fft(System.Numerics.Complex[] data, bool inverse) {
        int n = data.Length;
        // Bit-reversal permutation: j tracks the reversed index of i, and swapping only when i < j
        // moves each pair once.
        for (int i = 1, j = 0; i < n; i++) {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (data[i], data[j]) = (data[j], data[i]);
        }
        for (int length = 2; length <= n; length <<= 1) {
            // The forward transform uses a negative exponent and the inverse a positive one; the
            // inverse alone divides by n at the end.
            var step = System.Numerics.Complex.FromPolarCoordinates(1, (inverse ? 2 : -2) * Math.PI / length);
            for (int start = 0; start < n; start += length) {
                var twiddle = System.Numerics.Complex.One;
                for (int i = 0; i < length / 2; i++) {
                    var even = data[start + i];
                    var odd = data[start + i + length / 2] * twiddle;
                    data[start + i] = even + odd;
                    data[start + i + length / 2] = even - odd;
                    twiddle *= step;
                }
            }
        }
        if (inverse) for (int i = 0; i < n; i++) data[i] /= n;
    }
}

/// <summary>Shifts vocal formants by up to six semitones while preserving timing.</summary>
public static class FormantProcessor {
    /// <summary>
    /// Keeps length, rate and channel count; the result is a new array and the input samples are
    /// never modified.
    /// </summary>
    public static ClipAudio Shift(ClipAudio audio, double semitones, double referencePitch = 150) {
        if (!double.IsFinite(semitones) || Math.Abs(semitones) > 6) throw new ArgumentOutOfRangeException(nameof(semitones));
        // Shifts under a thousandth of a semitone return a copy, so callers always get a separate
        // buffer.
        if (Math.Abs(semitones) < .001) return new((float[])audio.Samples.Clone(), audio.Rate, audio.Channels);
        double ratio = Math.Pow(2, semitones / 12), before = 0;
        var output = new float[audio.Samples.Length];
        var overlap = new double[audio.Frames];
        var accum = new double[audio.Samples.Length];
        // A 2048-point Hann window with hop 512 gives four-fold overlap; overlap stores the summed
        // squared window so that later division undoes the analysis and synthesis windowing.
        var window = Enumerable.Range(0, 2048).Select(i => .5 - .5 * Math.Cos(2 * Math.PI * i / 2047)).ToArray();
        var frame = new System.Numerics.Complex[2048];
        var spectrum = new System.Numerics.Complex[2048];
        var logs = new double[2048];
        // Cepstral lifter width, about half a pitch period in bins: at 48 kHz and 150 Hz that is
        // 48000 / 300 = 160, clamped to 128. The floor of 55 Hz keeps the division bounded.
        int smoothBins = (int)Math.Clamp(audio.Rate / (2 * Math.Max(55, referencePitch)), 24, 128);
        // Starting at -1024 lets the first window centre on sample zero, so the opening samples
        // get full overlap.
        for (int start = -1024; start < audio.Frames; start += 512) {
            for (int i = 0; i < 2048; i++) if (start + i >= 0 && start + i < audio.Frames) overlap[start + i] += window[i] * window[i];
            for (int channel = 0; channel < audio.Channels; channel++) {
                for (int i = 0; i < 2048; i++) frame[i] = new(start + i >= 0 && start + i < audio.Frames ? audio.Samples[(start + i) * audio.Channels + channel] * window[i] : 0, 0);
                SpectralTransform.Fft(frame, false);
                // The log magnitude, floored at 1e-8 so silent bins don't give negative infinity,
                // is the cepstrum input.
                for (int i = 0; i < 2048; i++) spectrum[i] = new(Math.Log(Math.Max(1e-8, frame[i].Magnitude)), 0);
                SpectralTransform.Fft(spectrum, true);
                // Zeroing the high quefrencies keeps only the smooth spectral envelope, removing
                // the harmonic fine structure that carries pitch.
                for (int i = smoothBins + 1; i < 2048 - smoothBins; i++) spectrum[i] = System.Numerics.Complex.Zero;
                SpectralTransform.Fft(spectrum, false);
                for (int i = 0; i < 2048; i++) logs[i] = spectrum[i].Real;
                for (int bin = 0; bin < 2048; bin++) {
                    // Bins above Nyquist mirror those below, so the two halves get matching gains
                    // and the inverse stays close to real.
                    int folded = Math.Min(bin, 2048 - bin);
                    double source = Math.Clamp(folded / ratio, 0, 1024), t = source - Math.Floor(source);
                    int a = (int)source, b = Math.Min(1024, a + 1);
                    // Gain is the envelope read at bin / ratio divided by the envelope here;
                    // clamping the log to ±ln 4 limits each bin to between a quarter and four
                    // times its level.
                    double factor = Math.Exp(Math.Clamp(logs[a] * (1 - t) + logs[b] * t - logs[folded], -1.386294, 1.386294));
                    if (folded * (double)audio.Rate / 2048 < 70) factor = 1; // Leave bins below 70 Hz untouched.
                    frame[bin] *= factor;
                }
                SpectralTransform.Fft(frame, true);
                for (int i = 0; i < 2048; i++) if (start + i >= 0 && start + i < audio.Frames) accum[(start + i) * audio.Channels + channel] += frame[i].Real * window[i];
            }
        }
        double after = 0, peak = 0;
        for (int frameIndex = 0; frameIndex < audio.Frames; frameIndex++) for (int channel = 0; channel < audio.Channels; channel++) {
            int i = frameIndex * audio.Channels + channel;
            // Frames with no window coverage fall back to the dry input rather than dividing by
            // near zero.
            double value = overlap[frameIndex] > 1e-8 ? accum[i] / overlap[frameIndex] : audio.Samples[i];
            output[i] = (float)value; after += value * value; before += (double)audio.Samples[i] * audio.Samples[i]; peak = Math.Max(peak, Math.Abs(value));
        }
        // Matches the output RMS to the input and also caps the peak at 0.98; an all-silent input
        // gives infinity or NaN, which becomes unity gain.
        double gain = Math.Min(Math.Sqrt(before / Math.Max(1e-20, after)), .98 / peak);
        if (!double.IsFinite(gain)) gain = 1;
        for (int i = 0; i < output.Length; i++) output[i] = (float)(output[i] * gain);
        return new(output, audio.Rate, audio.Channels);
    }
}

/// <summary>Renders a chosen studio tool window to a PNG preview image.</summary>
public static class GuidedStudioPreview {
    public static async Task RenderAsync(string output, string tool) {
        // An owner window is built even for tool windows, because every tool constructor takes it
        // and "empty" renders the owner itself.
        var owner = new MainWindow();
        // Every tool except "empty" reads ProductionVisualSession, so the session must be prepared
        // before the switch.
        if (tool != "empty") await owner.PrepareProductionVisualAsync();
        Window? window = tool switch {
            "rack" => new NativeRackWindow(owner, owner.ProductionVisualSession, owner.ProductionVisualSession.Tracks[0]),
            "beat" => new BeatStudioWindow(owner, owner.ProductionVisualSession.Bpm, null),
            "synth" => new SoundDesignWindow(owner, new() { Instrument = "VALVALIN Synth" }),
            "sampler" => new SoundDesignWindow(owner, new() { Instrument = "VALVALIN Sampler", Sampler = new() }),
            "drum" => new DrumPadWindow(owner, 0, new()),
            "midi" => new MidiEditorWindow(owner, null, owner.ProductionVisualSession.Bpm),
            "mix" => new MixDeskWindow(owner, owner.ProductionVisualSession),
            "producer" => new ProducerWindow(owner, owner.ProductionVisualSession, owner.ProductionVisualSession.Tracks[0].Id, owner.SessionMediaFolder, _ => Task.CompletedTask),
            "master" => new MasterStudioWindow(owner, owner.ProductionVisualSession),
            "chain" => new LiveChainWindow(owner, new(), null),
            "plugins" => new PluginStudioWindow(owner, owner.SessionMediaFolder, owner.ProductionVisualSession.Tracks[0], owner.ProductionVisualSession.Bpm, false, "", "", []),
            "setup" => new StudioSettingsWindow(owner, owner.ProductionVisualSession, false, false, false, false, true, null, false, "", 0, false, null, null),
            "automation" => new AutomationEditorWindow(owner, owner.ProductionVisualSession.Tracks[0]),
            "comp" => new CompEditorWindow(owner, owner.ProductionVisualSession.Tracks),
            "markers" => new MarkersWindow(owner, owner.ProductionVisualSession),
            "vault" => new RecordingRecoveryWindow(owner, Array.Empty<RecordingCheckpoint>()),
            "portal" => new BeatPortalWindow(owner, (_, _) => Task.CompletedTask),
            "starter" => new SongStarterWindow(owner, (_, _, _, _, _) => Task.CompletedTask),
            "library" => new SoundLibraryWindow(owner, (_, _) => Task.CompletedTask),
            "coach" => new SongCoachWindow(owner, owner.ProductionVisualSession),
            "keys" => new MidiCaptureWindow(owner, owner.ProductionVisualSession.Bpm),
            "tempo" => new TempoMapWindow(owner, owner.ProductionVisualSession, (_, _, _) => Task.CompletedTask),
            "warp" => new BeatFitWindow(owner, owner.ProductionVisualSession, owner.ProductionVisualSession.Tracks[0], owner.SessionMediaFolder, _ => Task.CompletedTask),
            "stems" => new StemStudioWindow(owner, owner.ProductionVisualSession.Tracks[0], owner.SessionMediaFolder, _ => Task.CompletedTask),
            "arrival" => new ExportArrivalWindow(owner, owner.ProductionVisualSession.Tracks[0].File, null),
            "focus" => null,
            "empty" => null,
            _ => throw new ArgumentException("Unknown studio tool.")
        };
        // "focus" has no window of its own; it renders the owner after switching it into focus
        // mode.
        if (tool == "focus") owner.PrepareFocusPreview();
        var root = window ?? (Window)owner;
        double width = root.Width, height = root.Height;
        // The window is never shown, so layout is run by hand at the window's declared size before
        // rendering; a window without a set Width or Height gives NaN here.
        var content = (FrameworkElement)root.Content!;
        content.Measure(new(width, height));
        content.Arrange(new(0, 0, width, height));
        content.UpdateLayout();
        // Drawing at 96 DPI makes one device-independent unit equal one pixel, so the PNG size
        // matches the window size.
        var bitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var folder = Path.GetDirectoryName(output);
        // A bare file name has no folder part, so creation is skipped and the working directory is
        // used.
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var stream = File.Create(output);
        encoder.Save(stream);
        // The tool window is closed first, then the owner, since each tool was created with it as
        // owner.
        window?.Close();
        owner.ClosePreview();
    }
}
