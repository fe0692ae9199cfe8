/*
 * Drives the beat downloader with a shell script planted as its bundled python.exe. The script
 * prints a progress line and a title, writes an error to stderr and exits with 1. The download
 * must fail with an IOException that carries that error, and the progress must already have been
 * reported in readable form.
 */
using Valvalin;
using Xunit;

public class BeatDownloaderTests
{
    sealed class Collect : IProgress<string> { public readonly List<string> Lines = []; public void Report(string value) { lock (Lines) Lines.Add(value); } }

    [Fact]
    public async Task BeatDownloadProgressReachesThePortal()
    {
        // The bundled download tool is replaced by a script that prints what the tool prints.
        Directory.CreateDirectory(BeatDownloader.Tools);
        string python = Path.Combine(BeatDownloader.Tools, "python.exe");
        File.WriteAllText(python, "#!/bin/sh\necho 'VALVALIN_PROGRESS: 42.5%'\necho 'VALVALIN_TITLE:\"Night drive\"'\necho 'ERROR: gone' >&2\nexit 1\n");
        File.WriteAllText(Path.Combine(BeatDownloader.Tools, "node.exe"), "");
        // Without the execute bit the script cannot be launched.
        File.SetUnixFileMode(python, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var progress = new Collect();
        var error = await Assert.ThrowsAsync<IOException>(() => BeatDownloader.DownloadAsync("https://youtu.be/abcdefghijk", "wav", TestAudio.Folder(), progress, default));
        Assert.Contains("ERROR: gone", error.Message);
        Assert.Contains("Downloading audio · 42.5%", progress.Lines);
    }
}
