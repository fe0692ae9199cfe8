using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NAudio.Wave;

namespace Valvalin;

/// <summary>
/// The last checkpoint of a take still being written (or cut off): how many data bytes of File
/// had reached the disk, and the format needed to rebuild its WAV header.
/// </summary>
public sealed record RecordingCheckpoint(string File, int SampleRate, int Channels, int BitsPerSample, bool IsFloat, long DataBytes, DateTime Updated);

/// <summary>
/// Keeps a small side file beside the studio's settings for each take being recorded. It is
/// rewritten in place after every block and removed by Finish, so what Pending finds are takes
/// that never finished.
/// </summary>
public sealed class RecordingJournal
{
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Recovery");
    private readonly RecordingCheckpoint start; private readonly string path; private readonly object gate = new(); private FileStream? stream;

    public RecordingJournal(string wav, int rate, int channels, int bits, bool isFloat)
    {
        start = new RecordingCheckpoint(Path.GetFullPath(wav), rate, channels, bits, isFloat, 0, DateTime.UtcNow);
        Directory.CreateDirectory(Folder);
        path = JournalPath(start.File);
        stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        Checkpoint(0);
    }

    static string JournalPath(string wav) => Path.Combine(Folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(wav).ToUpperInvariant())))[..24] + ".journal");

    /// <summary>One small overwrite of the side file; called after each block reaches the WAV.</summary>
    public void Checkpoint(long dataBytes)
    {
        lock (gate)
        {
            if (stream == null) return;
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(start with { DataBytes = dataBytes, Updated = DateTime.UtcNow });
            stream.Position = 0; stream.Write(data); stream.SetLength(data.Length); stream.Flush();
        }
    }

    /// <summary>The take ended cleanly: its header is final, so it needs no recovery.</summary>
    public void Finish(long dataBytes)
    {
        lock (gate)
        {
            stream?.Dispose(); stream = null;
            File.Delete(path);
        }
    }

    /// <summary>A repaired take that has joined a session leaves the recovery list.</summary>
    public static void Forget(string wav) => File.Delete(JournalPath(wav));

    public static IEnumerable<RecordingCheckpoint> Pending()
    {
        if (!Directory.Exists(Folder)) yield break;
        foreach (string file in Directory.EnumerateFiles(Folder, "*.journal"))
        {
            RecordingCheckpoint? checkpoint = null;
            try
            {
                using var reader = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                checkpoint = JsonSerializer.Deserialize<RecordingCheckpoint>(reader);
            }
            catch (Exception exception) when (exception is IOException or JsonException) { }
            if (checkpoint != null && File.Exists(checkpoint.File)) yield return checkpoint;
        }
    }

    /// <summary>
    /// Writes a new WAV into outFolder holding the whole frames that the last checkpoint saw on
    /// disk; the damaged file is only read.
    /// </summary>
    public static string RepairCopy(string damaged, string outFolder)
    {
        string full = Path.GetFullPath(damaged);
        RecordingCheckpoint checkpoint = Pending().Where(c => string.Equals(c.File, full, StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c.Updated).FirstOrDefault()
            ?? throw new InvalidDataException("No recording checkpoint was kept for this take.");
        using var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var header = new BinaryReader(input, Encoding.ASCII, true);
        if (input.Length < 12 || new string(header.ReadChars(4)) != "RIFF") throw new InvalidDataException("The damaged take is not a WAV file.");
        header.ReadInt32();
        if (new string(header.ReadChars(4)) != "WAVE") throw new InvalidDataException("The damaged take is not a WAV file.");
        // The chunk sizes before data were written when the take started; only data's own size
        // may be missing, so it is not trusted.
        while (true)
        {
            if (input.Position + 8 > input.Length) throw new InvalidDataException("The damaged take has no audio data.");
            string id = new(header.ReadChars(4)); uint size = header.ReadUInt32();
            if (id == "data") break;
            input.Position += size + (size & 1);
        }
        int frame = checkpoint.Channels * checkpoint.BitsPerSample / 8;
        long bytes = Math.Min(checkpoint.DataBytes, input.Length - input.Position) / frame * frame;
        Directory.CreateDirectory(outFolder);
        string output = Path.Combine(outFolder, Path.GetFileNameWithoutExtension(full) + "-recovered-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".wav");
        for (int n = 2; File.Exists(output); n++) output = Path.Combine(outFolder, Path.GetFileNameWithoutExtension(full) + "-recovered-" + n + ".wav");
        var format = checkpoint.IsFloat ? WaveFormat.CreateIeeeFloatWaveFormat(checkpoint.SampleRate, checkpoint.Channels) : new WaveFormat(checkpoint.SampleRate, checkpoint.BitsPerSample, checkpoint.Channels);
        using var writer = new WaveFileWriter(output, format);
        byte[] buffer = new byte[65536];
        for (long left = bytes; left > 0;)
        {
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read <= 0) break;
            writer.Write(buffer, 0, read); left -= read;
        }
        return output;
    }
}
