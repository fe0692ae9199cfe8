using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Midi;
using NAudio.Wave;
using NetSparkleUpdater;
using NetSparkleUpdater.AssemblyAccessors;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Valvalin;

public sealed class SoftwareUpdates : IDisposable
{
    public const string PublicKey = "JW5nTslP2DxNSeDdWfTpeLRUBuqbH8WgwxhqRMvvzKc=";
    public const string Feed = "https://ixbenex.org/updates/valvalin/appcast.xml";
    readonly SparkleUpdater updater;
    readonly CancellationTokenSource stop = new();
    readonly object downloadLock = new();
    readonly UpdateAction action;
    TaskCompletionSource<bool>? download;
    NetSparkleUpdater.AppCastItem? ready;
    string? path;
    bool safeToClose, installationStarted;
    string? installError;
    int progress = -1;
    public event Action<string>? Changed;
    public string Status { get; private set; } = "Updates download automatically · Update & restart to install now";
    public SoftwareUpdates(Action shutdown)
    {
        // Strict mode accepts only items signed for this key. The updater shows no UI, downloads
        // without installing, and runs the installer silently with "/S".
        updater = new SparkleUpdater(Feed, new Ed25519Checker(SecurityMode.Strict, PublicKey), Environment.ProcessPath!)
        {
            UIFactory = null,
            UserInteractionMode = UserInteractionMode.DownloadNoInstall,
            CustomInstallerArguments = "/S",
            RelaunchAfterUpdate = false,
            CheckServerFileName = false,
            RestartExecutablePath = AppContext.BaseDirectory,
            RestartExecutableName = Path.GetFileName(Environment.ProcessPath!)
        };
        updater.Configuration = new RegistryConfiguration(new AssemblyDiagnosticsAccessor(Environment.ProcessPath!));
        // The fields and the completion are set under the same lock as FailDownload and
        // DownloadAsync, so a waiter never sees a half-updated result.
        updater.DownloadFinished += (item, file) => { lock (downloadLock) { ready = item; path = file; download?.TrySetResult(true); } Report("Update " + item!.Version + " ready · click Update & restart"); };
        updater.DownloadHadError += (item, file, e) => FailDownload("Update download failed. Try Update & restart again.");
        updater.DownloadedFileIsCorrupt += (item, file) => FailDownload("Update refused: invalid signature. Current version retained.");
        // The status is reported only when the whole percentage changes, which keeps the log to at
        // most about 100 lines per download.
        updater.DownloadMadeProgress += (s, item, e) => { var p = e.ProgressPercentage; if (p != progress) { progress = p; Report("Downloading update " + item!.Version + " · " + p + "%"); } };
        updater.InstallUpdateFailed += (reason, file) => { installError = "Update installation did not start: " + reason + ". Try again; your session is retained."; Report(installError); return false; };
        // The updater may close the app only after InstallAsync sets safeToClose. Any other exit
        // it asks for is cancelled.
        updater.PreparingToExit += (s, e) => e.Cancel = !safeToClose;
        updater.CloseApplication += () => { installationStarted = true; shutdown(); };
        action = new(DownloadAsync, InstallAsync, () => ready is not null && !string.IsNullOrEmpty(path), Report);
    }
    void FailDownload(string message)
    {
        lock (downloadLock) { ready = null; path = null; download?.TrySetException(new IOException(message)); }
        Report(message);
    }
    void Report(string value)
    {
        Status = value;
        Changed?.Invoke(value);
        // Logging errors are swallowed so that reporting a status never throws.
        try { var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Updates"); Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder, "updates.log"), DateTime.UtcNow.ToString("O") + " " + value + Environment.NewLine); } catch { }
    }
    public async Task RunAsync()
    {
        try
        {
            // The first check runs 25 seconds after start and later ones every 6 hours.
            // Cancellation ends the loop without an error.
            await Task.Delay(25_000, stop.Token);
            while (!stop.IsCancellationRequested)
            {
                await CheckAsync();
                await Task.Delay(TimeSpan.FromHours(6), stop.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
    public Task CheckAsync() => action.BackgroundAsync(stop.Token);
    public Task<bool> UpdateAndRestartAsync(Func<Task<bool>> prepareRestart) => action.ManualAsync(prepareRestart, stop.Token);
    async Task<bool> DownloadAsync(CancellationToken cancellation)
    {
        // A file that is already downloaded and still on disk is reused without asking the feed
        // again.
        if (ready is not null && !string.IsNullOrEmpty(path) && File.Exists(path)) { Report("Signed update ready · preparing to install"); return true; }
        Report("Looking for a signed VALVALIN update…");
        var result = await updater.CheckForUpdatesQuietly(false).WaitAsync(TimeSpan.FromMinutes(2), cancellation);
        cancellation.ThrowIfCancellationRequested();
        if (result.Status == UpdateStatus.CouldNotDetermine) throw new IOException("Update service unavailable. Try Update & restart again.");
        if (result.Status != UpdateStatus.UpdateAvailable) { Report("VALVALIN " + typeof(App).Assembly.GetName().Version?.ToString(3) + " is up to date"); return false; }
        var item = result.Updates!.First();
        var uri = new Uri(item.DownloadLink ?? throw new InvalidDataException("Missing update address"));
        // The link comes from the feed, so its scheme, host and path prefix are checked before any
        // download starts.
        if (uri.Scheme != "https" || uri.Host != "ixbenex.org" || !uri.AbsolutePath.StartsWith("/updates/valvalin/download/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected update address");
        TaskCompletionSource<bool> pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // A new wait replaces any older one, and the previous file is cleared so a stale download
        // is never installed.
        lock (downloadLock) { download = pending; ready = null; path = null; }
        progress = -1;
        // The wait is capped at 30 minutes. On timeout, cancellation or failure the library
        // download is cancelled before the exception is rethrown.
        try { Report("Downloading signed update " + item.Version + "…"); await updater.InitAndBeginDownload(item); return await pending.Task.WaitAsync(TimeSpan.FromMinutes(30), cancellation); }
        catch { updater.CancelFileDownload(); throw; }
        finally { lock (downloadLock) { if (download == pending) download = null; } }
    }
    async Task<bool> InstallAsync(bool restart)
    {
        if (ready is null || string.IsNullOrEmpty(path)) return false;
        safeToClose = true; installError = null; installationStarted = false;
        updater.RelaunchAfterUpdate = restart;
        try
        {
            Report(restart ? "Installing update · VALVALIN will restart automatically…" : "Installing signed update after safe close…");
            await updater.InstallUpdate(ready, path);
            // InstallUpdateFailed fills installError and CloseApplication sets
            // installationStarted. If neither ran, a generic message is thrown instead.
            if (!installationStarted) throw new IOException(installError ?? "Installer did not start. Your current studio and recovery are retained.");
            return true;
        }
        finally { if (!installationStarted) safeToClose = false; }
    }
    /// <summary>
    /// The token is validated before it becomes part of the relaunch command line.
    /// </summary>
    public void SetResumeToken(string token) => updater.RelaunchAfterUpdateCommandSuffix = "--resume-after-update " + UpdateResume.ValidateToken(token);
    public Task<bool> ApplyOnSafeCloseAsync() => action.OnCloseAsync(stop.Token);
    public static object VerifyRelease(string file, string signature)
    {
        var verifier = new Ed25519Checker(SecurityMode.Strict, PublicKey);
        var bytes = File.ReadAllBytes(file);
        if (verifier.VerifySignatureOfFile(signature, file) != NetSparkleUpdater.Enums.ValidationResult.Valid || verifier.VerifySignature(signature, bytes) != NetSparkleUpdater.Enums.ValidationResult.Valid) throw new InvalidDataException("Release signature is invalid");
        // A modified copy of the exact release bytes must fail without replacing the trusted key.
        if (bytes.Length == 0) throw new InvalidDataException("Empty release");
        // Flipping the low bit of the middle byte makes the copy differ by one bit. For a 10-byte
        // file that is index 5. The signature must then fail for the release bytes to count as
        // verified.
        bytes[bytes.Length / 2] ^= 1;
        if (verifier.VerifySignature(signature, bytes) == NetSparkleUpdater.Enums.ValidationResult.Valid) throw new InvalidDataException("Tampered release was accepted");
        return new { acceptsGenuine = true, rejectsTampered = true, bytes = bytes.Length, library = "NetSparkle 3.1.0 / Strict Ed25519" };
    }
    public void Dispose()
    {
        // The pending download wait is cancelled before the updater is disposed, so nothing keeps
        // awaiting it.
        stop.Cancel(); lock (downloadLock) download?.TrySetCanceled();
        updater.Dispose();
    }
}

public sealed class SongCoachWindow : Window
{
    public SongCoachWindow(MainWindow owner, Session session)
    {
        // The owner is set only when it is already loaded. Otherwise the window opens unowned.
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "MUSE / LOCAL SONG COACH";
        Width = 940; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(28) };
        var top = new StackPanel();
        top.Children.Add(SoundDesignControls.Label("YOUR IDEA. MORE POSSIBILITIES.", 29));
        top.Children.Add(SoundDesignControls.Label("Ask for song structure, chord ideas, a lyric draft or a simple explanation. A small text model runs locally on your CPU. Drafts can be wrong; review them. It does not listen to audio or edit the project.", 13));
        var request = new TextBox { AcceptsReturn = true, MinHeight = 90, TextWrapping = TextWrapping.Wrap, Text = "Suggest a verse and chorus plan for this song." };
        top.Children.Add(request);
        var prompts = new WrapPanel();
        foreach (var p in new[] { "Suggest a verse and chorus plan for this song.", "Explain how to record my first vocal in VALVALIN.", "Draft an original four-line chorus about finding my own way.", "Suggest a simple chord progression and explain it." })
        {
            string value = p;
            var prompt = new Button { Content = p.StartsWith("Draft") ? "Lyric draft" : p.Contains("chord") ? "Chord ideas" : p.Contains("record") ? "Recording help" : "Song plan", Margin = new Thickness(0, 10, 8, 10) };
            prompt.Click += (_, _) => request.Text = value;
            prompts.Children.Add(prompt);
        }
        top.Children.Add(prompts);
        DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        var draft = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontSize = 16, Padding = new Thickness(20) };
        var bottom = new StackPanel();
        var status = SoundDesignControls.Label("LOCAL MODEL · OPTIONAL · NO PROMPT OR AUDIO UPLOAD", 12);
        bottom.Children.Add(status);
        var buttons = new WrapPanel();
        var create = new Button { Content = "Draft with local AI", Background = new SolidColorBrush(Color.FromRgb(58, 48, 111)) };
        var cancel = new Button { Content = "Cancel draft", IsEnabled = false };
        var copy = new Button { Content = "Copy draft" };
        CancellationTokenSource? work = null;
        create.Click += async (_, _) =>
        {
            // Only one draft runs at a time. A second click during a draft does nothing.
            if (work != null) return;
            work = new CancellationTokenSource();
            request.IsEnabled = prompts.IsEnabled = create.IsEnabled = false; cancel.IsEnabled = true;
            // The context lists at most 12 section names to keep the prompt short.
            try { status.Text = "Drafting locally… Your song stays unchanged."; var context = $"Song: {session.Name}; {session.Bpm:0.##} BPM; estimated key {session.Key}; {session.Tracks.Count} clips; sections {string.Join(", ", session.Markers.Take(12).Select(m => m.Name))}."; draft.Text = await LocalSongCoach.DraftAsync(request.Text, context, work.Token); status.Text = "DRAFT READY · Review before using. No project edits were made."; }
            catch (OperationCanceledException) { status.Text = "Draft canceled. Your song is unchanged."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { work.Dispose(); work = null; request.IsEnabled = prompts.IsEnabled = create.IsEnabled = true; cancel.IsEnabled = false; }
        };
        cancel.Click += (_, _) => work?.Cancel();
        copy.Click += (_, _) => { if (draft.Text != "") Clipboard.SetText(draft.Text); };
        buttons.Children.Add(create); buttons.Children.Add(cancel); buttons.Children.Add(copy); bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        root.Children.Add(draft);
        // Closing is refused while a draft runs and the draft is cancelled instead. The finally
        // block then clears work, so the next close succeeds.
        Closing += (_, e) => { if (work != null)
            {
                e.Cancel = true;
                work.Cancel();
            } };
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}

public static class SongStarter
{
    public static readonly string[] Styles = ["Vocal / mellow beat", "EDM / midnight lights", "Hip-hop / late night", "Ambient / wide horizon"];
    public static Session Create(string style, string folder, double bpm = 120, int root = 0, bool minor = true, CancellationToken cancellation = default)
    {
        // root indexes the 12 note names, so it must be 0 to 11. Tempo is limited to 60–180 BPM.
        if (!Styles.Contains(style) || !double.IsFinite(bpm) || bpm is < 60 or > 180 || root is < 0 or > 11) throw new ArgumentException("Choose a supported song style, key and tempo.");
        Directory.CreateDirectory(folder);
        var session = new Session { Name = style.Split('/')[0].Trim() + " session", Bpm = bpm, Key = MusicAnalysis.Notes[root] + (minor ? " minor" : " major") };
        double position = 0;
        string drums = Guid.NewGuid().ToString("N"), harmony = Guid.NewGuid().ToString("N"), bass = Guid.NewGuid().ToString("N");
        int[] progression = minor ? [0, 5, 3, 6] : [0, 4, 5, 3];
        int[] scale = minor ? [0, 2, 3, 5, 7, 8, 10] : [0, 2, 4, 5, 7, 9, 11];
        foreach (var (name, bars) in new[] { ("Intro", 4), ("Verse", 8), ("Chorus", 8), ("Verse 2", 8), ("Chorus 2", 8), ("Outro", 4) })
        {
            // A bar has 4 beats and a minute has 60 seconds, so seconds = bars × 240 / bpm. At 120
            // BPM, a section starting at bar 4 begins at 8 s.
            cancellation.ThrowIfCancellationRequested(); double start = position * 240 / bpm; session.Markers.Add(new SessionMarker { Name = name, Seconds = start });
            bool chorus = name.StartsWith("Chorus");
            var chords = new MidiPattern { Instrument = style.StartsWith("Ambient") ? "Aurora Pad" : "Glass Keys", Beats = bars * 4 };
            var sub = new MidiPattern { Instrument = "Sub Bass", Beats = bars * 4 };
            var kit = new MidiPattern { Instrument = "VALVALIN Drums", Beats = bars * 4 };
            for (int bar = 0; bar < bars; bar++)
            {
                int degree = progression[bar % 4]; int bassNote = 48 + root + scale[degree];
                foreach (int offset in new[] { 0, 2, 4 })
                {
                    // The chord stacks scale degrees +0, +2 and +4, and degrees past the seventh
                    // wrap up an octave. In minor with degree 5 this gives d = 5, 7, 9, i.e. 8, 12
                    // and 15 semitones above 48 + root.
                    int d = degree + offset; int extension = d / 7; int note = 48 + root + scale[d % 7] + 12 * extension;
                    chords.Notes.Add(new MidiNote { Beat = bar * 4, Length = 3.7, Note = note, Velocity = chorus ? 80 : 62 });
                }
                // The bass plays the chord's root one octave below the chord register.
                sub.Notes.Add(new MidiNote { Beat = bar * 4, Length = 3.65, Note = bassNote - 12, Velocity = 82 });
                if (!style.StartsWith("Ambient")) foreach (double hitBeat in style.StartsWith("EDM")
                  ? new[] { 0, 1d, 2d, 3 }
                  : new[] { 0, 1.75d, 2.5d })
                        kit.Notes.Add(new MidiNote { Beat = bar * 4 + hitBeat, Length = .2, Note = 36, Velocity = 100 });
                if (!style.StartsWith("Ambient")) foreach (double snareBeat in new[] { 1d, 3d })
                        kit.Notes.Add(new MidiNote { Beat = bar * 4 + snareBeat, Length = .2, Note = 38, Velocity = 92 });
                // Hats fall on eighths, or on sixteenths in a chorus. hatBeat × 4 is always even
                // on eighths, so every verse hat uses 75. In a chorus, 75 and 52 alternate.
                if (!style.StartsWith("Ambient")) for (double hatBeat = 0; hatBeat < 4; hatBeat += chorus ? .25 : .5) kit.Notes.Add(new MidiNote { Beat = bar * 4 + hatBeat, Length = .12, Note = 42, Velocity = (int)(hatBeat * 4) % 2 == 0 ? 75 : 52 });
            }
            // Bass is left out of the intro and outro. add skips empty patterns, so Ambient gets
            // no drum clip.
            add(chords, harmony, "Harmony", "#AD99FF", chorus ? .4f : .3f); if (name != "Intro" && name != "Outro") add(sub, bass, "Bass", "#F5B485", .45f); add(kit, drums, "Original drums", "#5FF3DB", .6f);
            position += bars;

            void add(MidiPattern pattern, string lane, string title, string color, float gain)
            {
                if (pattern.Notes.Count == 0) return;
                // Each render gets a fresh file name, so repeated starters in the same folder
                // never overwrite each other.
                cancellation.ThrowIfCancellationRequested(); string file = Path.Combine(folder, "Starter-" + Guid.NewGuid().ToString("N") + ".wav"); MidiStudio.Render(pattern, bpm, file);
                var track = new AudioTrack { File = file, Name = title + " / " + name, LaneId = lane, Position = start, Midi = pattern, Color = color, Gain = gain }; AudioFiles.Inspect(track); session.Tracks.Add(track);
            }
        }
        // The loop covers the first 8 bars, which is 16 s at 120 BPM.
        session.LoopEnd = 8 * 240 / bpm;
        return session;
    }
}
