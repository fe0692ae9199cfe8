/*
 * Supplies throwaway folders, sine audio written to WAV tracks, a full offline mix of a session
 * and a cents measure for pitch checks.
 */
using Valvalin;

/// <summary>Temporary folders and generated audio for the tests.</summary>
static class TestAudio
{
    /// <summary>
    /// Each call makes a fresh GUID-named folder, so tests never share files.
    /// </summary>
    public static string Folder() { var d = Path.Combine(Path.GetTempPath(), "valvalin-tests", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    public static float[] Sine(double hz, int frames, double level = .3, int rate = 48000) => Enumerable.Range(0, frames).Select(i => (float)(level * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();
    public static AudioTrack Track(string folder, float[] mono, string name = "take")
    {
        string file = Path.Combine(folder, name + "-" + Guid.NewGuid().ToString("N")[..6] + ".wav");
        new ClipAudio(mono, 48000, 1).Write(file);
        var track = new AudioTrack { File = file, Name = name }; AudioFiles.Inspect(track); return track;
    }
    public static float[] Mix(Session session)
    {
        using var mixer = new SessionMixer(session, 0, true);
        var all = new List<float>(); var block = new float[4096]; int count;
        while ((count = mixer.Read(block, 0, block.Length)) > 0) all.AddRange(block.Take(count));
        return [.. all];
    }
    /// <summary>
    /// For example, 440 Hz against 220 Hz gives 1200 cents, one octave.
    /// </summary>
    public static double Cents(double hz, double reference) => 1200 * Math.Log2(hz / reference);
}
