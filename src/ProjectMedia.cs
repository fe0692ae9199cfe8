/*
 * Copies every media file a session references into one directory under content-addressed names
 * (lowercase SHA-256 hex plus extension), and returns a cloned session whose paths point there,
 * leaving the source session unchanged. Normalize caches results by full path, ignoring case, so a
 * file shared by several clips is hashed and copied only once. Each copy goes through a uniquely
 * named temporary file, is hashed again, then moved into place without overwriting.
 */
using System.Security.Cryptography;

namespace Valvalin;

public static class ProjectMedia
{
    public static async Task<Session> CollectAsync(Session source, string directory)
    {
        directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
        var copy = ProjectStore.Clone(source); var collected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        async Task<string> Normalize(string file)
        {
            var full = Path.GetFullPath(file);
            if (collected.TryGetValue(full, out var existing)) return existing;
            if (!File.Exists(full)) throw new FileNotFoundException("Locate preserved media before saving: " + Path.GetFileName(full));
            string digest;
            await using (var input = File.OpenRead(full)) digest = Convert.ToHexString(await SHA256.HashDataAsync(input)).ToLowerInvariant();
            // An extension longer than 12 characters, or with anything other than letters and
            // digits after the dot, becomes ".audio", so the name is always the digest plus a
            // simple suffix.
            string extension = Path.GetExtension(full).ToLowerInvariant(); if (extension.Length > 12 || extension.Skip(1).Any(c => !char.IsLetterOrDigit(c))) extension = ".audio";
            string target = Path.Combine(directory, digest + extension);
            // A file that already sits at its content-addressed name needs no copy.
            if (!full.Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(target))
                {
                    // An existing target must hash to the same digest; otherwise this throws
                    // instead of overwriting it.
                    await using var existingFile = File.OpenRead(target); if (Convert.ToHexString(await SHA256.HashDataAsync(existingFile)).ToLowerInvariant() != digest) throw new IOException("Collected media was changed outside VALVALIN. Existing audio was not overwritten.");
                }
                else
                {
                    string temporary = target + "." + Guid.NewGuid().ToString("N") + ".collecting";
                    try
                    {
                        await using (var sourceFile = File.OpenRead(full)) await using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) await sourceFile.CopyToAsync(destination);
                        // Hashing the copy again catches a source that changed between the first
                        // hash and the copy.
                        await using (var check = File.OpenRead(temporary)) if (Convert.ToHexString(await SHA256.HashDataAsync(check)).ToLowerInvariant() != digest) throw new IOException("Audio changed during collection. Stop recording and save again.");
                        // Move without overwrite throws if the target appeared in the meantime;
                        // the finally block removes any leftover temporary file after a failure.
                        File.Move(temporary, target, false);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
            }
            collected[full] = target; return target;
        }
        foreach (var clip in copy.Tracks)
        {
            // Retained files, instrument samples, the original file and the main file are
            // collected in that order. A missing file throws and abandons the whole collection,
            // while files already copied stay in the directory.
            for (int i = 0; i < clip.RetainedFiles.Count; i++) clip.RetainedFiles[i] = await Normalize(clip.RetainedFiles[i]);
            foreach (var sample in InstrumentMedia.Samples(clip.Midi)) sample.File = await Normalize(sample.File);
            if (clip.OriginalFile != "") clip.OriginalFile = await Normalize(clip.OriginalFile);
            clip.File = await Normalize(clip.File);
        }
        return copy;
    }
}
