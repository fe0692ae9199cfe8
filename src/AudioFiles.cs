/*
 * Reads imported audio to set a track's duration, check its clip bounds and build a 1400-bucket
 * peak overview, and writes a synthetic 16-second stereo demo WAV.
 */
using NAudio.Wave;

namespace Valvalin;

public static class AudioFiles
{
    public static void Inspect(AudioTrack track)
    {
        using var reader = new AudioFileReader(track.File);
        if (reader.WaveFormat.Channels > 2)
            throw new InvalidDataException("Import mono or stereo audio.");
        track.FileDuration = reader.TotalTime.TotalSeconds;
        // A SourceOut of zero or less means the clip runs to the file end; a 0.05 s overshoot is
        // tolerated.
        if (track.SourceOut <= 0) track.SourceOut = track.FileDuration;
        if (track.SourceOut > track.FileDuration + .05 || track.SourceIn >= track.FileDuration)
            throw new InvalidDataException("Clip boundaries exceed the source recording.");
        var peaks = new float[1400];
        var buf = new float[8192];
        // total estimates float samples as bytes over four, at least 1 to avoid dividing by zero.
        long total = Math.Max(1, reader.Length / 4), seen = 0; int n;
        while ((n = reader.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i++)
            {
                // Buckets span all interleaved samples: with 2,800,000 samples each covers 2000,
                // so sample 3999 lands in bucket 1; the clamp covers reads past the estimate.
                int p = (int)Math.Min(1399, seen * 1400 / total);
                peaks[p] = Math.Max(peaks[p], Math.Abs(buf[i])); seen++;
            }
        track.Peaks = peaks;
    }

    public static void Demo(string path)
    {
        using var w = new WaveFileWriter(path, new WaveFormat(48000, 16, 2));
        // One second of 48 kHz 16-bit stereo is 192000 bytes.
        var buf = new byte[48000 * 4];
        for (int bar = 0; bar < 16; bar++)
        {
            for (int i = 0; i < 48000; i++)
            {
                double t = bar + i / 48000.0;
                // voice is the fractional part of twice t, so the tone envelope restarts every
                // half second.
                double phase = t * 2, voice = phase % 1;
                double tone = Math.Sin(Math.PI * 2 * (48 * t + 6 * (1 - Math.Exp(-voice * 20)))) * Math.Exp(-voice * 15) * .35;
                double hat = (Math.Sin(Math.PI * 2 * 130.8128 * t) + Math.Sin(Math.PI * 2 * 155.5635 * t) + Math.Sin(Math.PI * 2 * 195.9977 * t)) * .035 * Math.Min(1, t * 3);
                double kick = Math.Sin(Math.PI * 2 * 7000 * t) * Math.Exp(-(t * 4 % 1) * 32) * .05;
                // The terms stay within .35 + .105 + .05 = .505 in magnitude, so the cast cannot
                // overflow a short.
                short v = (short)((tone + hat + kick) * 32767);
                // The same sample goes to both channels, low byte first.
                int j = i * 4; buf[j] = buf[j + 2] = (byte)v; buf[j + 1] = buf[j + 3] = (byte)(v >> 8);
            }
            w.Write(buf, 0, buf.Length);
        }
    }
}
