// Stand-in for the NetSparkleUpdater library (not served by any registry here): only the members
// that SoftwareUpdates calls, written from those callers. It reads an appcast feed, downloads the
// newest signed item with progress, checks its Ed25519 signature (BouncyCastle) and, once this program
// has exited, runs the installer, raising the events SoftwareUpdates subscribes to.
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Linq;
using NetSparkleUpdater.Configurations;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.Enums
{
    public enum SecurityMode { Strict }
    public enum ValidationResult { Valid, Invalid }
    public enum UpdateStatus { UpdateAvailable, UpdateNotAvailable, CouldNotDetermine }
    public enum UserInteractionMode { DownloadNoInstall }
    public enum InstallUpdateFailureReason { CouldNotStartInstaller, CancelledByApplication }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface ISignatureVerifier
    {
        ValidationResult VerifySignature(string signature, byte[] data);
        ValidationResult VerifySignatureOfFile(string signature, string path);
    }
    public interface IAssemblyAccessor { string AssemblyVersion { get; } }
}

namespace NetSparkleUpdater.AssemblyAccessors
{
    /// <summary>Reads the version of the running program from its file's version resource.</summary>
    public sealed class AssemblyDiagnosticsAccessor(string path) : IAssemblyAccessor
    {
        public string AssemblyVersion => FileVersionInfo.GetVersionInfo(path).FileVersion ?? "0.0.0";
    }
}

namespace NetSparkleUpdater.Configurations
{
    public abstract class Configuration(IAssemblyAccessor accessor) { public string InstalledVersion => accessor.AssemblyVersion; }
    /// <summary>
    /// This stub keeps nothing in the Windows registry, unlike NetSparkleUpdater's
    /// RegistryConfiguration, which stores its update settings there.
    /// </summary>
    public sealed class RegistryConfiguration(IAssemblyAccessor accessor) : Configuration(accessor);
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    /// <summary>Checks base64 Ed25519 signatures against one base64 public key.</summary>
    public sealed class Ed25519Checker(SecurityMode mode, string publicKey) : ISignatureVerifier
    {
        readonly Ed25519PublicKeyParameters key = new(Convert.FromBase64String(publicKey), 0);
        public ValidationResult VerifySignature(string signature, byte[] data)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(signature); } catch (FormatException) { return ValidationResult.Invalid; }
            var signer = new Ed25519Signer(); signer.Init(false, key); signer.BlockUpdate(data, 0, data.Length);
            return bytes.Length == 64 && signer.VerifySignature(bytes) ? ValidationResult.Valid : ValidationResult.Invalid;
        }
        public ValidationResult VerifySignatureOfFile(string signature, string path) => VerifySignature(signature, File.ReadAllBytes(path));
    }
}

namespace NetSparkleUpdater
{
    public sealed class AppCastItem
    {
        public string? Version { get; set; }
        public string? DownloadLink { get; set; }
        public string? DownloadSignature { get; set; }
    }
    public sealed class UpdateInfo(UpdateStatus status, List<AppCastItem>? updates) { public UpdateStatus Status => status; public List<AppCastItem>? Updates => updates; }
    public sealed class ItemDownloadProgressEventArgs(int percentage) : EventArgs { public int ProgressPercentage => percentage; }
    public delegate void DownloadEvent(AppCastItem? item, string? path);
    public delegate void DownloadErrorEvent(AppCastItem? item, string? path, Exception exception);
    public delegate void DownloadProgressEvent(object sender, AppCastItem? item, ItemDownloadProgressEventArgs e);
    public delegate bool InstallUpdateFailed(InstallUpdateFailureReason reason, string? path);
    public delegate void CloseApplication();

    public sealed class SparkleUpdater(string appcastUrl, ISignatureVerifier verifier, string referenceExecutable) : IDisposable
    {
        readonly HttpClient http = new();
        CancellationTokenSource? downloading;
        /// <summary>
        /// Never read in this stub, which shows no windows; NetSparkleUpdater uses its UI factory
        /// to create its update dialogs.
        /// </summary>
        public object? UIFactory { get; set; }
        public UserInteractionMode UserInteractionMode { get; set; }
        public string CustomInstallerArguments { get; set; } = "";
        public bool RelaunchAfterUpdate { get; set; }
        public string RelaunchAfterUpdateCommandSuffix { get; set; } = "";
        /// <summary>
        /// Never read in this stub, which names the download from the link's path.
        /// NetSparkleUpdater uses this flag to check the file name the server sends.
        /// </summary>
        public bool CheckServerFileName { get; set; } = true;
        public string RestartExecutablePath { get; set; } = Path.GetDirectoryName(referenceExecutable) ?? "";
        public string RestartExecutableName { get; set; } = Path.GetFileName(referenceExecutable);
        public Configuration? Configuration { get; set; }
        public event DownloadEvent? DownloadFinished;
        public event DownloadErrorEvent? DownloadHadError;
        public event DownloadEvent? DownloadedFileIsCorrupt;
        public event DownloadProgressEvent? DownloadMadeProgress;
        public event InstallUpdateFailed? InstallUpdateFailed;
        public event EventHandler<CancelEventArgs>? PreparingToExit;
        public event CloseApplication? CloseApplication;

        /// <summary>Reads the feed; items newer than the installed version come first, newest first.</summary>
        public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions)
        {
            // ignoreSkippedVersions is never read here, and this stub tracks no skipped versions.
            // NetSparkleUpdater leaves versions the user skipped out of the result unless the
            // argument is true.
            XDocument feed;
            try { feed = XDocument.Parse(await http.GetStringAsync(appcastUrl)); }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or System.Xml.XmlException) { return new(UpdateStatus.CouldNotDetermine, null); }
            if (!System.Version.TryParse(Configuration?.InstalledVersion ?? new AssemblyAccessors.AssemblyDiagnosticsAccessor(referenceExecutable).AssemblyVersion, out var installed)) return new(UpdateStatus.CouldNotDetermine, null);
            var items = feed.Descendants().Where(e => e.Name.LocalName == "item").Select(item => item.Descendants().FirstOrDefault(e => e.Name.LocalName == "enclosure")).Where(e => e != null)
                .Select(e => new AppCastItem
                {
                    Version = e!.Attributes().FirstOrDefault(a => a.Name.LocalName == "version")?.Value,
                    DownloadLink = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "url")?.Value,
                    DownloadSignature = e.Attributes().FirstOrDefault(a => a.Name.LocalName is "edSignature" or "signature")?.Value
                })
                // Strict checking trusts only items that carry a signature.
                .Where(i => System.Version.TryParse(i.Version, out var v) && v > installed && !string.IsNullOrEmpty(i.DownloadLink) && !string.IsNullOrEmpty(i.DownloadSignature))
                .OrderByDescending(i => System.Version.Parse(i.Version!)).ToList();
            return new(items.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, items);
        }

        /// <summary>Downloads in the background; the outcome arrives as DownloadFinished, DownloadedFileIsCorrupt or DownloadHadError.</summary>
        public Task InitAndBeginDownload(AppCastItem item)
        {
            var cancel = new CancellationTokenSource(); downloading = cancel;
            string path = Path.Combine(Path.GetTempPath(), "valvalin-update-" + Guid.NewGuid().ToString("N") + Path.GetExtension(new Uri(item.DownloadLink!).AbsolutePath));
            _ = Task.Run(async () =>
            {
                try
                {
                    using (var response = await http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        long total = response.Content.Headers.ContentLength ?? -1, done = 0;
                        await using var input = await response.Content.ReadAsStreamAsync(cancel.Token);
                        await using var output = File.Create(path);
                        var buffer = new byte[81920];
                        for (int read; (read = await input.ReadAsync(buffer, cancel.Token)) > 0;)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), cancel.Token); done += read;
                            if (total > 0) DownloadMadeProgress?.Invoke(this, item, new((int)(done * 100 / total)));
                        }
                    }
                    if (verifier.VerifySignatureOfFile(item.DownloadSignature ?? "", path) == ValidationResult.Valid) DownloadFinished?.Invoke(item, path);
                    else { File.Delete(path); DownloadedFileIsCorrupt?.Invoke(item, path); }
                }
                catch (Exception exception) { try { File.Delete(path); } catch (IOException) { } DownloadHadError?.Invoke(item, path, exception); }
            });
            return Task.CompletedTask;
        }

        public void CancelFileDownload() => downloading?.Cancel();

        /// <summary>Starts a hidden command that waits for this program to exit, then runs the installer (and the program again when asked), and asks the application to close.</summary>
        public Task InstallUpdate(AppCastItem item, string path)
        {
            var exiting = new CancelEventArgs(); PreparingToExit?.Invoke(this, exiting);
            if (exiting.Cancel) { InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.CancelledByApplication, path); return Task.CompletedTask; }
            static string Run(string file, string arguments, bool wait) => $"Start-Process -FilePath '{file.Replace("'", "''")}'" + (arguments.Length > 0 ? $" -ArgumentList '{arguments.Replace("'", "''")}'" : "") + (wait ? " -Wait" : "");
            string script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " + Run(path, CustomInstallerArguments, true)
                + (RelaunchAfterUpdate ? "; " + Run(Path.Combine(RestartExecutablePath, RestartExecutableName), RelaunchAfterUpdateCommandSuffix, false) : "");
            var start = new ProcessStartInfo("powershell.exe") { ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script }, CreateNoWindow = true, UseShellExecute = false };
            try { if (Process.Start(start) == null) throw new InvalidOperationException(); }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or FileNotFoundException)
            { InstallUpdateFailed?.Invoke(InstallUpdateFailureReason.CouldNotStartInstaller, path); return Task.CompletedTask; }
            CloseApplication?.Invoke();
            return Task.CompletedTask;
        }

        public void Dispose() { downloading?.Cancel(); http.Dispose(); }
    }
}
