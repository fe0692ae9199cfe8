/*
 * Converts a whole clip to another sample rate in memory. ToRate wraps the clip in Source, pulls
 * the WDL resampler's output into an array sized for the clip's duration at the new rate, and
 * returns a new ClipAudio.
 */
namespace Valvalin;

/// <summary>
/// A bounded, offline sample-rate converter built on NAudio's WDL resampler.
/// Target rates from 8kHz to 192kHz are accepted.
/// </summary>
public static class SignalResampling
{
    public static ClipAudio ToRate(ClipAudio audio, int rate)
    {
        if (audio.Rate == rate) return audio;
        if (rate is < 8_000 or > 192_000) throw new ArgumentOutOfRangeException(nameof(rate));
        var resampler = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(new Source(audio), rate);
        // Two stereo seconds at 48000 Hz give 96000 frames, so 192000 floats; checked throws
        // instead of wrapping if the product overflows int.
        var output = new float[checked((int)Math.Round(audio.Seconds * rate) * audio.Channels)];
        int cursor = 0, read;
        while (cursor < output.Length && (read = resampler.Read(output, cursor, output.Length - cursor)) > 0) cursor += read;
        return new ClipAudio(output, rate, audio.Channels);
    }

    private sealed class Source(ClipAudio audio) : NAudio.Wave.ISampleProvider
    {
        private int position;
        public NAudio.Wave.WaveFormat WaveFormat => NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(audio.Rate, audio.Channels);
        public int Read(float[] buffer, int offset, int count)
        {
            // Returns 0 once every sample has been copied, which ends the resampler's input.
            int amount = Math.Min(count, audio.Samples.Length - position);
            Array.Copy(audio.Samples, position, buffer, offset, amount);
            position += amount;
            return amount;
        }
    }
}
