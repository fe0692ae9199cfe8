/*
 * Runs a self-check of the YouTube beat downloader and hosts the window that downloads a beat and
 * hands it to the session. The check builds a list of passed messages. It covers link
 * normalization and rejection, the downloader command line, real AAC to MP3/WAV conversion of a
 * generated tone, and cancellation, then writes the list as JSON. The window sends the link,
 * format and folder to BeatDownloader.DownloadAsync and shows a 30-second waveform preview of the
 * saved file. On Import it awaits the caller's accept callback. The work token source doubles as
 * the busy flag, and the importing and closing flags decide whether the window may close or update
 * its status.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace Valvalin;

/// <summary>
/// Every check throws InvalidOperationException on the first failure, so the JSON report only
/// exists when all checks passed.
/// </summary>
public static class BeatPortalVerification
{
    public static async Task RunAsync(string directory, string? liveUrl = null)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        // Each variant (short link with a tracking query, mobile, music and shorts) must collapse
        // to the same canonical watch URL; the message drops the query part.
        foreach (string url in new[] { "https://youtu.be/BaW_jenozKc?si=tracking", "https://m.youtube.com/watch?v=BaW_jenozKc&list=ignored", "https://music.youtube.com/watch?v=BaW_jenozKc", "https://www.youtube.com/shorts/BaW_jenozKc" })
            Check(BeatDownloader.CanonicalUrl(url) == "https://www.youtube.com/watch?v=BaW_jenozKc", "Canonical single video: " + url.Split('?')[0], checks);
        // Each link must make CanonicalUrl throw ArgumentException; any other exception type
        // escapes and ends the run.
        foreach (string url in new[] { "file:///C:/Windows/win.ini", "http://youtu.be/BaW_jenozKc", "https://youtube.com.evil.example/watch?v=BaW_jenozKc", "https://youtube.com@evil.example/watch?v=BaW_jenozKc", "https://www.youtube.com/playlist?list=abc", "https://youtu.be/../../file", "--exec calc.exe", "https://youtu.be/a%22%20--exec", "https://youtube.com:9000/watch?v=BaW_jenozKc" })
        {
            bool rejected = false; try { BeatDownloader.CanonicalUrl(url); } catch (ArgumentException) { rejected = true; }
            Check(rejected, "Reject unsafe or unsupported link: " + url, checks);
        }
        // The start info is only inspected, never started, so no network access happens here.
        var command = BeatDownloader.StartInfo(BeatDownloader.CanonicalUrl("https://youtu.be/BaW_jenozKc"), directory);
        // The canonical URL must be the final argument and shell execution must be off.
        Check(!command.UseShellExecute && command.ArgumentList.Last() == "https://www.youtube.com/watch?v=BaW_jenozKc", "Downloader uses an argument list, no shell interpolation", checks);
        // The child environment must lack both named variables, and the argument list must carry
        // the three flags that keep outside configuration and plugins from loading.
        Check(!command.Environment.ContainsKey("SPARKLE_PRIVATE_KEY") && !command.Environment.ContainsKey("GH_TOKEN") && command.ArgumentList.Contains("--ignore-config") && command.ArgumentList.Contains("--no-plugin-dirs") && command.ArgumentList.Contains("--no-remote-components"), "Child cannot load ambient downloader plugins, remote components or signing credentials", checks);

        // Writes exactly one second of a 440 Hz sine at amplitude 0.3, 16-bit stereo at 44.1 kHz;
        // each frame writes the same sample twice, once per channel.
        string wav = Path.Combine(directory, "original.wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2)))
            for (int frame = 0; frame < 44_100; frame++) { float value = (float)(0.3 * Math.Sin(frame * 2 * Math.PI * 440 / 44_100)); writer.WriteSample(value); writer.WriteSample(value); }
        string aac = Path.Combine(directory, "source.m4a");
        // Encodes the tone to AAC at 192 kbps through Media Foundation, so the conversions below
        // start from a compressed source, as a download would.
        using (var reader = new WaveFileReader(wav)) MediaFoundationEncoder.EncodeToAac(reader, aac, 192_000);
        foreach (string format in new[] { "mp3", "wav" })
        {
            string output = Path.Combine(directory, $"roundtrip.{format}");
            BeatDownloader.Convert(aac, output, format, CancellationToken.None);
            using var reader = new AudioFileReader(output);
            float[] samples = new float[8192]; int read = reader.Read(samples, 0, samples.Length);
            double seconds = reader.TotalTime.TotalSeconds;
            // The 0.9–1.3 s window tolerates encoder padding around the one-second source, and a
            // peak above 0.1 is expected from a 0.3-amplitude tone.
            Check(seconds > .9 && seconds < 1.3 && read > 100 && samples.Any(sample => Math.Abs(sample) > .1), "Actual AAC → " + format.ToUpperInvariant() + " conversion has audible samples and correct duration", checks);
        }
        using (var canceled = new CancellationTokenSource())
        {
            // The token is canceled before the call, so DownloadAsync must throw
            // OperationCanceledException rather than begin any work.
            canceled.Cancel();
            bool rejected = false;
            try { await BeatDownloader.DownloadAsync("https://youtu.be/BaW_jenozKc", "mp3", directory, null, canceled.Token); }
            catch (OperationCanceledException) { rejected = true; }
            Check(rejected, "Canceled request cannot start a download", checks);
        }
        using (var canceled = new CancellationTokenSource())
        {
            canceled.Cancel(); bool rejected = false;
            try { BeatDownloader.Convert(aac, Path.Combine(directory, "canceled.wav"), "wav", canceled.Token); }
            catch (OperationCanceledException) { rejected = true; }
            Check(rejected, "Audio conversion honors cancellation while reading", checks);
        }
        // The live download runs only when a URL is passed, because it needs network access and a
        // real video.
        if (liveUrl is not null)
        {
            var result = await BeatDownloader.DownloadAsync(liveUrl, "mp3", Path.Combine(directory, "live"), null, CancellationToken.None);
            // Inspect fills Duration and Peaks, which the check then requires to be nonzero.
            var imported = new AudioTrack { File = result.File }; AudioFiles.Inspect(imported);
            Check(imported.Duration > 1 && imported.Peaks.Any(p => p > .001), "Live YouTube download converts to a decodable nonempty MP3 and imports successfully", checks);
        }
        // The two trailing flags are always written as false.
        File.WriteAllText(Path.Combine(directory, "beat-portal-verification.json"), JsonSerializer.Serialize(new { checks, liveTested = liveUrl is not null, providerAccessGranted = false, audioExported = false }, new JsonSerializerOptions { WriteIndented = true }));
    }
    static void Check(bool ok, string message, List<string> checks) { if (!ok) throw new InvalidOperationException(message); checks.Add(message); }
}

/// <summary>
/// Built entirely in code. The accept callback receives the saved file path and the video title,
/// and the window closes only after that callback succeeds.
/// </summary>
public sealed class BeatPortalWindow : Window
{
    readonly TextBox url, folder;
    readonly ComboBox format;
    readonly ProductionVisual waveform;
    readonly TextBlock status;
    readonly Button download, import, cancel;
    readonly ProgressBar progress;
    /// <summary>
    /// Non-null exactly while a download runs; the click handlers and the Closing handler use it as
    /// the busy flag.
    /// </summary>
    CancellationTokenSource? work;
    DownloadedBeat? result;
    /// <summary>
    /// closing becomes true after Closed, so progress reports arriving later stop writing to the
    /// status; importing blocks closing while accept is awaited.
    /// </summary>
    bool closing, importing;
    public BeatPortalWindow(MainWindow owner, Func<string, string, Task> accept)
    {
        // Owner can only be assigned from a window that has been shown, so an unloaded owner
        // leaves the window unowned.
        if (owner.IsLoaded) Owner = owner;
        // Shares the owner's resources so the labels and controls pick up the same styles.
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "BEAT PORTAL / YOUTUBE AUDIO"; Width = 880; Height = 720; MinWidth = 650; MinHeight = 580; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new(30) };
        var body = new StackPanel();
        body.Children.Add(SoundDesignControls.Label("VALVALIN / BEAT PORTAL", 30));
        body.Children.Add(SoundDesignControls.Label("FROM INSPIRATION TO YOUR TIMELINE", 12));
        body.Children.Add(SoundDesignControls.Label("Download audio from a public YouTube video you have permission to use. No browser converter, Python setup or audio upload. MP3 and WAV conversion runs on your PC.", 13));
        waveform = new ProductionVisual { Height = 110, Visibility = Visibility.Collapsed }; body.Children.Add(waveform);
        body.Children.Add(SoundDesignControls.Label("YOUTUBE VIDEO LINK", 11));
        url = new TextBox { MinHeight = 40, FontSize = 16, ToolTip = "https://www.youtube.com/watch?v=… or https://youtu.be/…" }; body.Children.Add(url);
        var options = new WrapPanel { Margin = new(0, 16, 0, 12) };
        format = new ComboBox { Width = 190 }; format.Items.Add("MP3 · 320 kbps"); format.Items.Add("WAV · PCM"); format.SelectedIndex = 0; options.Children.Add(format);
        options.Children.Add(SoundDesignControls.Label("Single video · up to 30 min / 150 MB", 12)); body.Children.Add(options);
        body.Children.Add(SoundDesignControls.Label("SAVE BEATS TO", 11));
        folder = new TextBox { IsReadOnly = true, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "VALVALIN", "Beats") };
        var folderRow = new DockPanel();
        var browse = new Button { Content = "Choose folder" }; DockPanel.SetDock(browse, Dock.Right); folderRow.Children.Add(browse); folderRow.Children.Add(folder); body.Children.Add(folderRow);
        status = new TextBlock { Text = "Paste a YouTube video link to begin.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightCyan, Margin = new(0, 18, 0, 12) }; body.Children.Add(status);
        progress = new ProgressBar { Height = 4, Foreground = Brushes.Turquoise }; body.Children.Add(progress);
        var actions = new WrapPanel { Margin = new(0, 14, 0, 10) };
        download = new() { Content = "↓ Download beat" }; import = new() { Content = "＋ Import into session", IsEnabled = false }; cancel = new() { Content = "Cancel", IsEnabled = false };
        actions.Children.Add(download); actions.Children.Add(import); actions.Children.Add(cancel); body.Children.Add(actions);
        body.Children.Add(SoundDesignControls.Label("AI Assist analyzes the first imported beat for BPM and key. Estimates can be edited. Converting to 320 kbps or WAV does not restore quality missing from the source. Private, login-restricted and blocked videos may be unavailable.", 11));
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        browse.Click += (_, _) => { var dialog = new OpenFolderDialog { Title = "Save downloaded beats", InitialDirectory = Directory.Exists(folder.Text) ? folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) }; if (dialog.ShowDialog(this) == true) folder.Text = dialog.FolderName; };
        download.Click += async (_, _) =>
        {
            // Ignores a second click while a download is in flight.
            if (work is not null) return;
            // Locks every input that feeds the download until the finally block re-enables them,
            // and clears the previous result so Import cannot use a stale file.
            result = null; import.IsEnabled = download.IsEnabled = url.IsEnabled = format.IsEnabled = browse.IsEnabled = false; cancel.IsEnabled = true; progress.IsIndeterminate = true; work = new(); try
            {
                // Combo index 0 maps to "mp3"; any other selection maps to "wav".
                result = await BeatDownloader.DownloadAsync(url.Text, format.SelectedIndex == 0 ? "mp3" : "wav", folder.Text, new Progress<string>(text => { if (!closing) status.Text = text; }), work.Token);
                status.Text = "Saved: " + result.Title + "\n" + result.File;
                import.IsEnabled = true;
                // The preview is best-effort: any failure is swallowed because the beat is already
                // saved and importable.
                try
                {
                    var preview = new AudioTrack { File = result.File, SourceOut = 30 };
                    // Caps the preview at the file length, e.g. a 12 s file gives SourceOut 12 and
                    // a 4 min file gives 30.
                    using (var inspected = new AudioFileReader(result.File)) preview.SourceOut = Math.Min(30, inspected.TotalTime.TotalSeconds);
                    // Decoding and peak extraction run off the UI thread; only the waveform
                    // assignment returns to it.
                    float[] samples = await Task.Run(() => ProductionVisual.Peaks(ClipAudio.Load(preview, 600)));
                    waveform.Waveform(samples, []);
                    waveform.Visibility = Visibility.Visible;
                }
                catch { }
            }
            catch (OperationCanceledException) { status.Text = "Download canceled. Your previous beats are unchanged."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { work.Dispose(); work = null; progress.IsIndeterminate = false; download.IsEnabled = url.IsEnabled = format.IsEnabled = browse.IsEnabled = true; cancel.IsEnabled = false; }
        };
        // Only signals the token; the download handler's catch and finally blocks restore the
        // controls.
        cancel.Click += (_, _) => work?.Cancel();
        import.Click += async (_, _) =>
        {
            // Import reads the last successful result, which stays valid until the next download
            // starts.
            if (result is null) return;
            importing = true; import.IsEnabled = download.IsEnabled = false;
            // importing is cleared before Close, otherwise the Closing handler would cancel this
            // close.
            try { await accept(result.File, result.Title); importing = false; Close(); }
            catch (Exception ex) { importing = false; status.Text = "Beat is saved, but import failed: " + ex.Message; import.IsEnabled = download.IsEnabled = true; }
        };
        // Closing is refused while an import is in progress; during a download the first close
        // request cancels it and is itself refused, so the user must close again once the download
        // has wound down.
        Closing += (_, e) => { if (importing) { e.Cancel = true; status.Text = "Finishing the beat import and local analysis…"; return; } if (work is not null) { e.Cancel = true; work.Cancel(); status.Text = "Canceling download… Close again when it finishes."; } };
        Closed += (_, _) => closing = true;
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}
