namespace Valvalin;

/// <summary>
/// Measures the round trip of a played burst: the lag at which the captured signal best matches
/// the burst, in milliseconds.
/// </summary>
public static class LatencyCalibration
{
    public static double Estimate(float[] burst, float[] capture, int rate, int maxLag)
    {
        double burstEnergy = burst.Sum(x => (double)x * x);
        if (burstEnergy < 1e-9 || capture.Sum(x => (double)x * x) < 1e-9) throw new InvalidDataException("The capture is silent. Connect the output to the input and try again.");
        int best = -1; double bestScore = 0;
        for (int lag = 0; lag <= maxLag && lag < capture.Length; lag++)
        {
            int count = Math.Min(burst.Length, capture.Length - lag);
            double dot = 0, energy = 0;
            for (int i = 0; i < count; i++) { dot += burst[i] * capture[lag + i]; energy += (double)capture[lag + i] * capture[lag + i]; }
            // Normalised correlation, so a loud stretch of capture cannot win without matching.
            double score = energy > 0 ? Math.Abs(dot) / Math.Sqrt(burstEnergy * energy) : 0;
            if (score > bestScore) { bestScore = score; best = lag; }
        }
        if (best < 0 || bestScore < .3) throw new InvalidDataException("The burst was not found in the capture. Raise the level and try again.");
        return best * 1000.0 / rate;
    }
}
