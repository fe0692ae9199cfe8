/*
 * Copies the bundled VST3 folder into a chosen plug-in directory and returns the target path.
 * Before each file is written, it rejects reparse points in the source and target and paths that
 * resolve outside the target, and it skips files whose contents already match.
 */
using System.IO;
using System.Security.Cryptography;

namespace Valvalin;

public static class StandalonePlugins
{
    /// <summary>
    /// The bundle is expected under Plugins next to the application's executable.
    /// </summary>
    public static string OriginalRack => Path.Combine(AppContext.BaseDirectory, "Plugins", "ValvalinOriginalRack.vst3");

    /// <summary>Copy the self-contained VALVALIN VST3 bundle into a DAW plug-in folder without external software.</summary>
    public static string Export(string destination)
    {
        string source = Path.GetFullPath(OriginalRack), target = Path.GetFullPath(Path.Combine(destination, "ValvalinOriginalRack.vst3"));
        if (!Directory.Exists(source)) throw new FileNotFoundException("The VALVALIN VST3 bundle is missing. Use the current installed edition.");
        // Exporting onto the bundle's own location returns without copying anything.
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase)) return target;
        if (Directory.Exists(target) && File.GetAttributes(target).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Choose a regular plugin folder, not a linked destination.");
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            if (File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked plugin source files are not supported.");
            string relative = Path.GetRelativePath(source, file), output = Path.GetFullPath(Path.Combine(target, relative));
            // Rejects any output path that resolves outside the target folder.
            if (!output.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid plugin bundle path.");
            // Walks up from the file's parent folder to the target, rejecting any existing linked
            // directory along the way.
            for (string? current = Path.GetDirectoryName(output); current is not null && current.StartsWith(target, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
            { if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Choose a plugin destination without linked subfolders."); if (current == target) break; }
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // Files are overwritten only when missing or when their SHA-256 hashes differ, so
            // identical files are left untouched.
            if (!File.Exists(output) || !SHA256.HashData(File.ReadAllBytes(file)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(output)))) File.Copy(file, output, true);
        }
        return target;
    }
}
