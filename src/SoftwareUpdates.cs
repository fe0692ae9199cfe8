/*
 * Wraps a NetSparkle SparkleUpdater that checks a signed appcast, downloads an update without
 * installing it, and installs only when the app lets itself close. Background checks, manual
 * Update & restart and install-on-close all go through an UpdateAction built from DownloadAsync
 * and InstallAsync. Updater events write shared state under downloadLock: the waiting task in
 * download, the finished item in ready and its file in path. Every status change goes through
 * Report, which raises Changed and appends to a log.
 */
using NetSparkleUpdater;
using NetSparkleUpdater.AssemblyAccessors;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.SignatureVerifiers;

namespace Valvalin;

public sealed class SoftwareUpdates : IDisposable
{
    public const string PublicKey = "JW5nTslP2DxNSeDdWfTpeLRUBuqbH8WgwxhqRMvvzKc=";
    public const string Feed = "https://ixbenex.org/updates/valvalin/appcast.xml";
    readonly SparkleUpdater updater;
    readonly CancellationTokenSource stop = new();
    readonly object downloadLock = new();
    readonly UpdateAction action;
    /// <summary>
    /// Set only while DownloadAsync waits; DownloadFinished completes it and FailDownload faults
    /// it.
    /// </summary>
    TaskCompletionSource<bool>? download;
    NetSparkleUpdater.AppCastItem? ready;
    string? path;
    /// <summary>
    /// safeToClose answers PreparingToExit; installationStarted records that CloseApplication fired
    /// during InstallAsync.
    /// </summary>
    bool safeToClose, installationStarted;
    string? installError;
    /// <summary>
    /// Last reported percentage, so progress is reported only when the number changes; -1 forces
    /// the first report.
    /// </summary>
    int progress = -1;
    public event Action<string>? Changed;
    public string Status { get; private set; } = "Updates download automatically · Update & restart to install now";
    public SoftwareUpdates(Action shutdown)
    {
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
        // The result is set inside the lock together with ready and path, so the task never
        // completes before the file is recorded.
        updater.DownloadFinished += (item, file) => { lock (downloadLock) { ready = item; path = file; download?.TrySetResult(true); } Report("Update " + item!.Version + " ready · click Update & restart"); };
        updater.DownloadHadError += (item, file, e) => FailDownload("Update download failed. Try Update & restart again.");
        updater.DownloadedFileIsCorrupt += (item, file) => FailDownload("Update refused: invalid signature. Current version retained.");
        updater.DownloadMadeProgress += (s, item, e) => { var p = e.ProgressPercentage; if (p != progress) { progress = p; Report("Downloading update " + item!.Version + " · " + p + "%"); } };
        // The message is kept in installError so InstallAsync can throw it when no close follows.
        updater.InstallUpdateFailed += (reason, file) => { installError = "Update installation did not start: " + reason + ". Try again; your session is retained."; Report(installError); return false; };
        // Outside InstallAsync safeToClose is false, so an exit started by the library is
        // cancelled.
        updater.PreparingToExit += (s, e) => e.Cancel = !safeToClose;
        updater.CloseApplication += () => { installationStarted = true; shutdown(); };
        // The readiness check handed to UpdateAction is true only once a finished download and its
        // path are recorded.
        action = new(DownloadAsync, InstallAsync, () => ready is not null && !string.IsNullOrEmpty(path), Report);
    }
    void FailDownload(string message)
    {
        // Clearing ready and path makes the readiness check false, so the next attempt downloads
        // again.
        lock (downloadLock) { ready = null; path = null; download?.TrySetException(new IOException(message)); }
        Report(message);
    }
    void Report(string value)
    {
        Status = value;
        Changed?.Invoke(value);
        // Logging is best effort; a failed write is swallowed so reporting a status never throws.
        try { var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Updates"); Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder, "updates.log"), DateTime.UtcNow.ToString("O") + " " + value + Environment.NewLine); } catch { }
    }
    public async Task RunAsync()
    {
        try
        {
            // The first check waits 25 seconds, then repeats every six hours until Dispose cancels
            // stop, which ends the loop through OperationCanceledException.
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
        // A finished download whose file still exists is reused instead of checking again.
        if (ready is not null && !string.IsNullOrEmpty(path) && File.Exists(path)) { Report("Signed update ready · preparing to install"); return true; }
        Report("Looking for a signed VALVALIN update…");
        // The check is bounded to two minutes; a timeout reaches the caller as a TimeoutException.
        var result = await updater.CheckForUpdatesQuietly(false).WaitAsync(TimeSpan.FromMinutes(2), cancellation);
        cancellation.ThrowIfCancellationRequested();
        if (result.Status == UpdateStatus.CouldNotDetermine) throw new IOException("Update service unavailable. Try Update & restart again.");
        if (result.Status != UpdateStatus.UpdateAvailable) { Report("VALVALIN " + typeof(App).Assembly.GetName().Version?.ToString(3) + " is up to date"); return false; }
        var item = result.Updates!.First();
        var uri = new Uri(item.DownloadLink ?? throw new InvalidDataException("Missing update address"));
        // The download link must be https on the expected host and under the download path, or
        // nothing is downloaded.
        if (uri.Scheme != "https" || uri.Host != "ixbenex.org" || !uri.AbsolutePath.StartsWith("/updates/valvalin/download/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected update address");
        TaskCompletionSource<bool> pending = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (downloadLock) { download = pending; ready = null; path = null; }
        progress = -1;
        // Any failure, cancellation or the 30-minute limit cancels the library download before
        // rethrowing.
        try { Report("Downloading signed update " + item.Version + "…"); await updater.InitAndBeginDownload(item); return await pending.Task.WaitAsync(TimeSpan.FromMinutes(30), cancellation); }
        catch { updater.CancelFileDownload(); throw; }
        finally { lock (downloadLock) { if (download == pending) download = null; } }
    }
    async Task<bool> InstallAsync(bool restart)
    {
        if (ready is null || string.IsNullOrEmpty(path)) return false;
        // safeToClose lets PreparingToExit allow the close only for the length of this install.
        safeToClose = true; installError = null; installationStarted = false;
        updater.RelaunchAfterUpdate = restart;
        try
        {
            Report(restart ? "Installing update · VALVALIN will restart automatically…" : "Installing signed update after safe close…");
            await updater.InstallUpdate(ready, path);
            // installationStarted turns true only when CloseApplication runs during InstallUpdate;
            // otherwise safeToClose is reset and the reason from InstallUpdateFailed, if any, is
            // thrown.
            if (!installationStarted) throw new IOException(installError ?? "Installer did not start. Your current studio and recovery are retained.");
            return true;
        }
        finally { if (!installationStarted) safeToClose = false; }
    }
    /// <summary>
    /// The token passes UpdateResume.ValidateToken before it joins the relaunch arguments.
    /// </summary>
    public void SetResumeToken(string token) => updater.RelaunchAfterUpdateCommandSuffix = "--resume-after-update " + UpdateResume.ValidateToken(token);
    public Task<bool> ApplyOnSafeCloseAsync() => action.OnCloseAsync(stop.Token);
    /// <summary>
    /// Checks a release with the same key through the file and byte overloads, then flips one bit
    /// in the middle of the bytes and requires that check to fail; the result reports both outcomes
    /// and the byte count.
    /// </summary>
    public static object VerifyRelease(string file, string signature)
    {
        var verifier = new Ed25519Checker(SecurityMode.Strict, PublicKey);
        var bytes = File.ReadAllBytes(file);
        if (verifier.VerifySignatureOfFile(signature, file) != NetSparkleUpdater.Enums.ValidationResult.Valid || verifier.VerifySignature(signature, bytes) != NetSparkleUpdater.Enums.ValidationResult.Valid) throw new InvalidDataException("Release signature is invalid");
        // A modified copy of the exact release bytes must fail without replacing the trusted key.
        if (bytes.Length == 0) throw new InvalidDataException("Empty release");
        bytes[bytes.Length / 2] ^= 1;
        if (verifier.VerifySignature(signature, bytes) == NetSparkleUpdater.Enums.ValidationResult.Valid) throw new InvalidDataException("Tampered release was accepted");
        return new { acceptsGenuine = true, rejectsTampered = true, bytes = bytes.Length, library = "NetSparkle 3.1.0 / Strict Ed25519" };
    }
    public void Dispose()
    {
        // Cancelling stop ends RunAsync and any waiting download; the pending task is also
        // cancelled under the lock.
        stop.Cancel(); lock (downloadLock) download?.TrySetCanceled();
        updater.Dispose();
    }
}
