/*
 * Runs the four suites in order, blocking on the async production suite. Their check names are
 * concatenated into one list. A suite that throws stops the run before verification.json is
 * written.
 */
using System.Text.Json;

namespace Valvalin;

/// <summary>The --verify mode: the studio, rack, pitch and production self-checks, written as JSON.</summary>
public static class Verification
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var studio = StudioVerification.Run(folder);
        var rack = NativeRackVerification.Run(folder);
        var pitch = AdvancedPitchVerification.Run(folder);
        var production = ProductionVerification.RunAsync(folder).GetAwaiter().GetResult();
        var checks = studio.Concat(rack).Concat(pitch).Concat(production).ToList();
        File.WriteAllText(Path.Combine(folder, "verification.json"), JsonSerializer.Serialize(new { checkCount = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}

