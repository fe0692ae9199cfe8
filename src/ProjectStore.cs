/*
 * Turns sessions into indented JSON and back. Parse accepts versions 1 to 5, raises the number to
 * 5 and checks every timing, track and processing field, throwing InvalidDataException on bad
 * data. Clone round-trips through Serialize and Parse, so cloning also validates. Save writes
 * media paths relative to the project file's folder, keeps one-time backups of files from older
 * versions, and replaces the file via a temporary file. Load resolves the paths back to absolute
 * ones and rejects paths that begin with two backslashes.
 */
using System.IO;
using System.Text.Json;

namespace Valvalin;

public static class ProjectStore
{
    public static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    public static string Serialize(Session session) => JsonSerializer.Serialize(session, Options);
    public static Session Parse(string json)
    {
        var session = JsonSerializer.Deserialize<Session>(json) ?? throw new InvalidDataException("Empty project.");
        if (session.Version is < 1 or > 5) throw new InvalidDataException("Unsupported project version.");
        session.Version = 5; SongTempo.Validate(session.TempoMap);
        // The loop needs LoopStart >= 0, LoopEnd > LoopStart and LoopEnd <= 86400, and the
        // recording offset must stay within ±2000 ms.
        if (!double.IsFinite(session.LoopStart) || !double.IsFinite(session.LoopEnd) || session.LoopStart < 0 || session.LoopEnd <= session.LoopStart || session.LoopEnd > 86400 || !double.IsFinite(session.RecordingOffsetMs) || Math.Abs(session.RecordingOffsetMs) > 2000) throw new InvalidDataException("Invalid timing settings.");
        if (!double.IsFinite(session.Bpm) || session.Bpm is < 20 or > 400) throw new InvalidDataException("Invalid tempo.");
        if (session.Tracks is null || session.Tracks.Count > 512) throw new InvalidDataException("Invalid track list.");
        // Track ids are compared by ordinal value; any repeated id rejects the project.
        long distinctTracks = session.Tracks.Select(t => t.Id).Distinct(StringComparer.Ordinal).Count();
        if (distinctTracks != session.Tracks.Count) throw new InvalidDataException("Duplicate track identity.");
        foreach (var t in session.Tracks)
        {
            // An empty lane id defaults to the track id before the Guid check, so tracks without a
            // lane still pass.
            if (string.IsNullOrEmpty(t.LaneId)) t.LaneId = t.Id;
            if (!Guid.TryParseExact(t.LaneId, "N", out _) || t.TakeGroup is null || t.TakeGroup.Length > 100) throw new InvalidDataException("Invalid lane or take group.");
            Automation.Validate(t.GainAutomation, 0, 2); Automation.Validate(t.PanAutomation, -1, 1); t.Midi?.Validate();
            if (t.Effects is null || t.OriginalFile is null || !double.IsFinite(t.FadeSeconds) || t.FadeSeconds is < 0 or > 1) throw new InvalidDataException("Invalid processing data.");
            // A track may have at most 8 retained files, none blank, none starting with two
            // backslashes, and each must pass SoundLibrary.Supported.
            if (t.RetainedFiles is null || t.RetainedFiles.Count > 8 || t.RetainedFiles.Any(f => string.IsNullOrWhiteSpace(f) || f.Length > 32768 || f.StartsWith(@"\\") || !SoundLibrary.Supported(f))) throw new InvalidDataException("Invalid retained source versions.");
            t.Effects.Validate(); t.Effects.ValidateRack();
            if (t.Plugins is null) throw new InvalidDataException("Missing track plugin settings.");
            t.Plugins.Validate();
            if (t.Plugins.Slots.Any(p => p.Enabled && p.Sidechain)) throw new InvalidDataException("Track insert chains use stereo audio; use master/bus routing for auxiliary sidechains.");
            // An OriginalSourceOut of 0 passes whatever OriginalSourceIn is; a positive value must
            // be greater than it.
            if (!double.IsFinite(t.OriginalSourceIn) || !double.IsFinite(t.OriginalSourceOut) || t.OriginalSourceIn < 0 || t.OriginalSourceOut < 0 || t.OriginalSourceOut > 0 && t.OriginalSourceOut <= t.OriginalSourceIn) throw new InvalidDataException("Invalid original-media boundaries.");
            if (t.PitchProcessing is not null) ValvalinPitchEngine.ValidateSettings(t.PitchProcessing, double.MaxValue);
            // The color must be "#" plus six hex digits; a null color is tested as "" and fails.
            if (!Guid.TryParseExact(t.Id, "N", out _) || t.Name is null || t.Name.Length > 500 || !System.Text.RegularExpressions.Regex.IsMatch(t.Color ?? "", "^#[0-9A-Fa-f]{6}$")) throw new InvalidDataException("Invalid track identity or appearance.");
            // SourceOut must be greater than SourceIn, gain must lie in 0..2 and pan in -1..1.
            if (string.IsNullOrWhiteSpace(t.File) || !double.IsFinite(t.Position) || t.Position < 0 || !double.IsFinite(t.SourceIn) || !double.IsFinite(t.SourceOut) || t.SourceIn < 0 || t.SourceOut <= t.SourceIn || !float.IsFinite(t.Gain) || t.Gain is < 0 or > 2 || !float.IsFinite(t.Pan) || Math.Abs(t.Pan) > 1) throw new InvalidDataException("Invalid track values.");
        }
        return session;
    }
    public static Session Clone(Session s) => Parse(Serialize(s));
    public static void Save(Session session, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Paths are rewritten on a clone so the caller keeps its absolute paths.
        // Path.GetRelativePath returns the path itself when it is on a different root than the
        // folder.
        var copy = Clone(session); var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        foreach (var t in copy.Tracks)
        {
            t.RetainedFiles = t.RetainedFiles.Select(f => Path.GetRelativePath(dir, f)).ToList(); t.File = Path.GetRelativePath(dir, t.File);
            foreach (var sample in InstrumentMedia.Samples(t.Midi)) sample.File = Path.GetRelativePath(dir, sample.File);
            if (t.OriginalFile != "") t.OriginalFile = Path.GetRelativePath(dir, t.OriginalFile);
        }
        string temp = path + ".tmp";
        // Each backup name is written at most once and only when the existing file's Version is
        // below that level, so a version-1 file gets all four backups on its first save. The v5
        // and v4 checks do not catch JsonException, while the v3 and v2 checks do.
        if (File.Exists(path) && !File.Exists(path + ".pre-v5.bak")) using (var before = JsonDocument.Parse(File.ReadAllText(path))) if (before.RootElement.TryGetProperty(nameof(Session.Version), out var v) && v.GetInt32() < 5) File.Copy(path, path + ".pre-v5.bak");
        if (File.Exists(path) && !File.Exists(path + ".pre-v4.bak")) using (var before = JsonDocument.Parse(File.ReadAllText(path))) if (before.RootElement.TryGetProperty(nameof(Session.Version), out var v) && v.GetInt32() < 4) File.Copy(path, path + ".pre-v4.bak");
        if (File.Exists(path) && !File.Exists(path + ".pre-v3.bak"))
            try { using var before = JsonDocument.Parse(File.ReadAllText(path)); if (before.RootElement.TryGetProperty(nameof(Session.Version), out var v) && v.GetInt32() < 3) File.Copy(path, path + ".pre-v3.bak"); } catch (JsonException) { }
        if (File.Exists(path) && !File.Exists(path + ".pre-v2.bak"))
            try { using var before = JsonDocument.Parse(File.ReadAllText(path)); if (before.RootElement.TryGetProperty(nameof(Session.Version), out var v) && v.GetInt32() == 1) File.Copy(path, path + ".pre-v2.bak"); } catch (JsonException) { }
        // Writing the temporary file first and then moving it with overwrite replaces the project
        // in one step.
        File.WriteAllText(temp, Serialize(copy));
        File.Move(temp, path, true);
    }
    public static Session Load(string path)
    {
        // Parse runs before resolution. Absolute stored paths pass through GetFullPath unchanged,
        // and relative ones resolve against the project's folder.
        var session = Parse(File.ReadAllText(path));
        foreach (var t in session.Tracks)
        {
            t.RetainedFiles = t.RetainedFiles.Select(f => Path.GetFullPath(f, Path.GetDirectoryName(Path.GetFullPath(path))!)).ToList();
            t.File = Path.GetFullPath(t.File, Path.GetDirectoryName(Path.GetFullPath(path))!);
            if (t.OriginalFile != "") t.OriginalFile = Path.GetFullPath(t.OriginalFile, Path.GetDirectoryName(Path.GetFullPath(path))!);
            foreach (var sample in InstrumentMedia.Samples(t.Midi))
            {
                sample.File = Path.GetFullPath(sample.File, Path.GetDirectoryName(Path.GetFullPath(path))!);
                // Samples are validated only after their paths have been resolved.
                sample.Validate();
            }
            // The two-backslash check runs after resolution, so it applies to the final absolute
            // paths.
            if (t.RetainedFiles.Any(f => f.StartsWith(@"\\"))) throw new InvalidDataException("Network retained-media references are not supported.");
            if (t.OriginalFile.StartsWith(@"\\")) throw new InvalidDataException("Network original-media references are not supported.");
            if (t.File.StartsWith(@"\\")) throw new InvalidDataException("Network media references are not supported. Copy the audio locally before opening this session.");
        }
        return session;
    }
}
