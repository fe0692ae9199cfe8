using System.Text.Json;

namespace Valvalin;

/// <summary>
/// The --verify-update-flow self-check: UpdateAction driven by download and install steps of its
/// own, which reach no network and start no installer, and the resume token rule.
/// </summary>
public static class UpdateVerification
{
    public static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        void Check(bool pass, string name) { if (!pass) throw new InvalidOperationException("FAIL: " + name); checks.Add(name); }
        var reports = new List<string>(); int downloads = 0; var installs = new List<bool>(); bool ready = false;
        TaskCompletionSource<bool> held = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Func<bool, Task<bool>> install = restart => { installs.Add(restart); return Task.FromResult(true); };
        var action = new UpdateAction(async _ => { Interlocked.Increment(ref downloads); bool done = await held.Task; ready = done; return done; },
            restart => install(restart), () => ready, message => { lock (reports) reports.Add(message); });

        // A background check starts a download and holds the gate; a second one gives way at once.
        Task background = action.BackgroundAsync();
        await action.BackgroundAsync();
        Check(downloads == 1 && !background.IsCompleted, "Background check gives way to a running update");

        // A manual update waits for that download, then prepares the restart and installs.
        bool prepared = false;
        Task<bool> manual = action.ManualAsync(() => { prepared = true; return Task.FromResult(true); });
        Check(!manual.IsCompleted && reports.Contains("An update is downloading. VALVALIN will install it when ready."), "Manual update waits for the running download");
        held.SetResult(true); await background;
        Check(await manual && prepared && installs.SequenceEqual([true]), "Manual update prepares the session and installs with restart");

        // A downloaded update installs, without restart, when the studio closes safely.
        Check(await action.OnCloseAsync() && installs.SequenceEqual([true, false]), "Ready update installs on safe close");

        // An installer that does not start keeps the session and reports why; close still goes on.
        install = _ => throw new IOException("Installer did not start. Your current studio and recovery are retained.");
        prepared = false;
        Check(!await action.ManualAsync(() => { prepared = true; return Task.FromResult(true); }) && prepared && reports[^1].StartsWith("Installer did not start"), "Failed install keeps the session and reports");
        Check(!await action.OnCloseAsync(), "Failed install on close lets the studio close");

        string token = Guid.NewGuid().ToString("N"); bool refused = false;
        try { UpdateResume.ValidateToken(token + " --verify"); } catch (ArgumentException) { refused = true; }
        Check(UpdateResume.ValidateToken(token) == token && refused, "Resume token carries no extra command-line words");

        File.WriteAllText(Path.Combine(folder, "update-flow.json"), JsonSerializer.Serialize(new { checkCount = checks.Count, checks, networkUsed = false, installerExecuted = false }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
