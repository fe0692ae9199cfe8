/*
 * Holds per-track effect settings, runs them on stereo frames one sample at a time, and masters a
 * whole session into a 16-bit WAV file. TrackEffects carries the parameters and two range checks.
 * EffectsProcessor runs both checks in its constructor and precomputes gains, coefficients and
 * filters. Its Process must be called once per stereo frame at 48 kHz, because its filters,
 * envelope, gate and delay buffers carry state from one call to the next. Mastering.Process brings
 * an interleaved buffer toward a target RMS and limits it under a ceiling. Export renders a
 * session, masters it and writes the file.
 */
namespace Valvalin;

using System.Text.Json.Serialization;
using NAudio.Dsp;

/// <summary>Per-track insert effects: tone, compression, de-essing and space.</summary>
public sealed class TrackEffects
{
/// <summary>
/// When false, EffectsProcessor.Process returns at once, leaving the samples untouched and all
/// filter and buffer state frozen.
/// </summary>
public bool Enabled { get; set; }
    public float HighPassHz { get; set; } = 80;
    public float PresenceDb { get; set; }
    public float ThresholdDb { get; set; } = -18;
    /// <summary>
    /// A ratio of 1 gives a compressor gain of 0 dB at every level, so the default does not
    /// compress.
    /// </summary>
    public float Ratio { get; set; } = 1;
    public float GateDb { get; set; } = -80;
    public float DelayMs { get; set; } = 250;
    public float DelayMix { get; set; }
    public float ReverbMix { get; set; }
    public float DeEss { get; set; }
    public bool ToneOn { get; set; } = true;
    public bool DynamicsOn { get; set; } = true;
    public bool DeEssOn { get; set; } = true;
    public bool EchoOn { get; set; } = true;
    public bool SpaceOn { get; set; } = true;

    // Analog/space additions. Older sessions deserialize the conservative defaults.
    public float LowDb { get; set; }
    public float AirDb { get; set; }
    public float Drive { get; set; }
    public float DriveMix { get; set; }
    public float ChorusMix { get; set; }
    public float ChorusRate { get; set; } = .7f;
    public float ChorusDepthMs { get; set; } = 4;
    public float StereoWidth { get; set; } = 1;
    public float MakeupDb { get; set; }
    /// <summary>
    /// Blend between the untouched input (0) and the processed signal (1); a value of exactly 0
    /// also makes Process return early.
    /// </summary>
    public float Wet { get; set; } = 1;
    public float OutputDb { get; set; }
    public float AttackMs { get; set; }
    public float ReleaseMs { get; set; }
    public float KneeDb { get; set; }
    public float LowHz { get; set; } = 150;
    public float MidHz { get; set; } = 3000;
    public float MidQ { get; set; } = .7f;
    public float AirHz { get; set; } = 9000;
    public float DeEssHz { get; set; } = 5500;
    public float DelayFeedback { get; set; } = .3f;
    public float ReverbSize { get; set; } = .5f;
    public float ReverbDamping { get; set; } = .45f;
    public bool DriveOn { get; set; } = true;
    public bool ChorusOn { get; set; } = true;
    public bool WidthOn { get; set; } = true;

    /// <summary>
    /// When true, the processor sends both channels through an AdvancedSpace instance instead of
    /// its built-in comb delays.
    /// </summary>
    public bool ReverbEnhanced { get; set; }
    public float ReverbPredelayMs { get; set; }

    /// <summary>
    /// Checks each newer parameter against an inclusive range and rejects NaN or infinity; the
    /// first value outside its range throws.
    /// </summary>
    public void ValidateRack()
    {
        foreach (var range in new[] {
            (LowDb, -12f, 12f), (AirDb, -12f, 12f), (Drive, 0, 1), (DriveMix, 0, 1),
            (ChorusMix, 0, .7f), (ChorusRate, .1f, 5), (ChorusDepthMs, 0, 10),
            (StereoWidth, 0, 2), (MakeupDb, 0, 18), (Wet, 0, 1), (OutputDb, -24, 6),
            (LowHz, 40, 800), (MidHz, 150, 12000), (MidQ, .1f, 12), (AirHz, 3000, 18000),
            (AttackMs, 0, 200), (ReleaseMs, 0, 2000), (KneeDb, 0, 24), (DeEssHz, 2500, 14000),
            (DelayFeedback, 0, .85f), (ReverbSize, 0, 1), (ReverbDamping, 0, .95f),
            (ReverbPredelayMs, 0, 250)})
            if (!float.IsFinite(range.Item1) || range.Item1 < range.Item2 || range.Item1 > range.Item3)
                throw new InvalidDataException("Invalid VALVALIN rack settings.");
    }

    /// <summary>
    /// Checks the original parameters; EffectsProcessor calls this and ValidateRack before it
    /// builds any filter or buffer.
    /// </summary>
    public void Validate()
    {
        if (!float.IsFinite(HighPassHz) || HighPassHz is < 0 or > 400 ||
            !float.IsFinite(PresenceDb) || Math.Abs(PresenceDb) > 12 ||
            !float.IsFinite(ThresholdDb) || ThresholdDb is < -60 or > 0 ||
            !float.IsFinite(Ratio) || Ratio is < 1 or > 12 ||
            !float.IsFinite(GateDb) || GateDb is < -90 or > -20 ||
            !float.IsFinite(DelayMix) || DelayMix is < 0 or > .5f || !float.IsFinite(DelayMs) || DelayMs is < 20 or > 1000 ||
            !float.IsFinite(ReverbMix) || ReverbMix is < 0 or > .5f || !float.IsFinite(DeEss) || DeEss is < 0 or > 1)
            throw new InvalidDataException("Invalid effects settings.");
    }
}

/// <summary>A real-time equivalent of TrackEffects' insert chain. The parameters are copied
/// without a target source so the same processor works on VST instruments and playback tracks.</summary>
public sealed class EffectsProcessor
{
private readonly TrackEffects settings;
    private readonly BiQuadFilter[] high;
    private readonly BiQuadFilter[] eq;
    private readonly BiQuadFilter[] sibilance;
    private readonly BiQuadFilter[] low;
    private readonly BiQuadFilter[] air;
    private readonly AdvancedSpace? space;
    private readonly double attack, release;
    private readonly float outputGain;
    private readonly float makeupGain;
    private readonly double drivePush;
    private readonly double driveNormal;
    /// <summary>
    /// Chorus history of 2048 samples per channel; the longest chorus delay is 25 ms, or 1200
    /// samples, so reads stay inside it.
    /// </summary>
    private readonly float[][] chorus = [new float[2048], new float[2048]];
    private readonly float[][] echo;
    /// <summary>
    /// Comb delay lines with a different prime length per channel (1423/1559 and 2203/2357), so
    /// left and right echo at different rates.
    /// </summary>
    private readonly float[][] reverbA, reverbB;
    private int ep, ra, rb, cp;
    private const int Rate = 48000;
    private double envelope, gate = 1, phase;

    public EffectsProcessor(TrackEffects s)
    {
        s.Validate(); s.ValidateRack();
        settings = s;
        high = [BiQuadFilter.HighPassFilter(Rate, Math.Max(10, s.HighPassHz), .707f),
          BiQuadFilter.HighPassFilter(Rate, Math.Max(10, s.HighPassHz), .707f)];
        space = s.ReverbEnhanced
            ? new AdvancedSpace(s.ReverbSize, s.ReverbDamping, s.ReverbPredelayMs) : null;
        // At 48 samples per millisecond this is a one-pole coefficient, for example AttackMs 10
        // gives 1 - exp(-1/480), about 0.0021 per sample; a value of 0 falls back to fixed
        // coefficients.
        attack = s.AttackMs == 0 ? .004 : 1 - Math.Exp(-1 / (48 * s.AttackMs));
        release = s.ReleaseMs == 0 ? .0003 : 1 - Math.Exp(-1 / (48 * s.ReleaseMs));
        outputGain = (float)Math.Pow(10, s.OutputDb / 20);
        makeupGain = (float)Math.Pow(10, s.MakeupDb / 20);
        drivePush = 1 + s.Drive * 15;
        // Dividing the tanh curve by tanh(drivePush) maps a full-scale input of 1 back to 1 at any
        // drive setting, for example Drive 1 gives push 16.
        driveNormal = Math.Tanh(drivePush);
        low = [BiQuadFilter.LowShelf(Rate, s.LowHz, 1, s.LowDb), BiQuadFilter.LowShelf(Rate, s.LowHz, 1, s.LowDb)];
        air = [BiQuadFilter.HighShelf(Rate, s.AirHz, 1, s.AirDb), BiQuadFilter.HighShelf(Rate, s.AirHz, 1, s.AirDb)];
        eq = [BiQuadFilter.PeakingEQ(Rate, s.MidHz, s.MidQ, s.PresenceDb), BiQuadFilter.PeakingEQ(Rate, s.MidHz, s.MidQ, s.PresenceDb)];
        sibilance = [BiQuadFilter.HighPassFilter(Rate, s.DeEssHz, .707f), BiQuadFilter.HighPassFilter(Rate, s.DeEssHz, .707f)];
        // Echo line sized to the delay time, for example 250 ms gives 12000 samples; the tap read
        // before each write is therefore exactly one delay old.
        echo = [new float[(int)(s.DelayMs * 48)], new float[(int)(s.DelayMs * 48)]];
        reverbA = [new float[1423], new float[1559]]; reverbB = [new float[2203], new float[2357]];
    }

    public void Process(ref float left, ref float right)
    {
        // Nothing advances here, so disabled tracks keep their previous envelope, gate and delay
        // contents.
        if (!settings.Enabled || settings.Wet == 0) return;
        float dryLeft = left, dryRight = right;
        Span<float> samples = [left, right];
        for (int i = 0; i < 2; i++)
        {
            if (settings.ToneOn)
            {
                if (settings.HighPassHz > 0) samples[i] = high[i].Transform(samples[i]);
                samples[i] = eq[i].Transform(samples[i]);
                if (settings.LowDb != 0) samples[i] = low[i].Transform(samples[i]);
                if (settings.AirDb != 0) samples[i] = air[i].Transform(samples[i]);
            }
            if (settings.DeEssOn)
            {
                float band = sibilance[i].Transform(samples[i]);
                // Reduction grows with the level of the high-passed band: |band| 0.1 gives (0.1 -
                // 0.025) * 10 = 0.75, the cap, so at DeEss 1 three quarters of that band is
                // subtracted.
                float attenuation = settings.DeEss * Math.Clamp((Math.Abs(band) - .025f) * 10, 0, .75f);
                samples[i] -= band * attenuation;
            }
        }
        // Both channels drive one shared envelope, so compression and gating move the stereo image
        // together.
        double peak = Math.Max(Math.Abs(samples[0]), Math.Abs(samples[1]));
        envelope += (peak - envelope) * (peak > envelope ? attack : release);
        double db = MusicAnalysis.Db(envelope), over = db - settings.ThresholdDb;
        double knee = settings.KneeDb;
        // Inside the soft knee the gain bends quadratically. With ratio 4 and knee 6 it gives
        // -0.5625 dB at the threshold and -2.25 dB at over = 3, which equals the hard-knee value
        // there. Above the knee, 12 dB over gives -9 dB.
        double gain = knee > 0 && over > -knee / 2 && over < knee / 2
            ? (1 / settings.Ratio - 1) * Math.Pow(over + knee / 2, 2) / (2 * knee)
            : over > 0 ? (1 / settings.Ratio - 1) * over : 0;
        double ratioGain = Math.Pow(10, gain / 20);
        double gateTarget = db < settings.GateDb ? .08 : 1;
        // The gate opens quickly (0.01 per sample) and closes slowly (0.0008), down to 0.08 while
        // the level stays under GateDb; it is tracked even when DynamicsOn is false but only
        // applied when it is true.
        gate += (gateTarget - gate) * (gateTarget > gate ? .01 : .0008);
        for (int i = 0; i < 2; i++)
        {
            float s = settings.DynamicsOn ? (float)(samples[i] * ratioGain * gate * makeupGain) : samples[i];
            if (settings.DriveOn && settings.DriveMix > 0)
                s = (float)(s * (1 - settings.DriveMix) + Math.Tanh(s * drivePush) / driveNormal * settings.DriveMix);
            // The current sample is always written, even with chorus off, so the history is
            // already filled when chorus is switched on.
            chorus[i][cp] = s;
            if (settings.ChorusOn && settings.ChorusMix > 0)
            {
                // Delay swings 15 ms ± depth, which at depth 10 is 240 to 1200 samples; the right
                // channel's LFO runs a quarter cycle ahead of the left.
                double delay = 48 * (15 + settings.ChorusDepthMs * Math.Sin(phase + i * Math.PI * .5));
                double source = (cp - delay + chorus[i].Length) % chorus[i].Length;
                int source0 = (int)source;
                // Linear interpolation between the two neighbouring samples around the fractional
                // read position.
                float delayed = chorus[i][source0] * (float)(1 - source + source0)
                    + chorus[i][(source0 + 1) % chorus[i].Length] * (float)(source - source0);
                s = s * (1 - settings.ChorusMix) + delayed * settings.ChorusMix;
            }
            float echoTap = echo[i][ep], spaceA = reverbA[i][ra % reverbA[i].Length], spaceB = reverbB[i][rb % reverbB[i].Length];
            // Feedback re-enters the line through the tap, and DelayFeedback is at most 0.85, so
            // repeats decay.
            echo[i][ep] = s + echoTap * settings.DelayFeedback;
            reverbA[i][ra % reverbA[i].Length] = s + spaceA * .64f;
            reverbB[i][rb % reverbB[i].Length] = s + spaceB * .58f;
            // The comb reverb only reaches the output when no AdvancedSpace exists; the combs are
            // still fed every frame either way.
            float advanced = settings.SpaceOn && space == null ? (spaceA + spaceB) * settings.ReverbMix * .5f : 0;
            samples[i] = s + (settings.EchoOn ? echoTap * settings.DelayMix : 0f) + advanced;
        }
        if (space != null && settings.SpaceOn)
        {
            space.Process(samples[0], samples[1], out float wetLeft, out float wetRight);
            samples[0] += wetLeft * settings.ReverbMix; samples[1] += wetRight * settings.ReverbMix;
        }
        // Shared positions advance once per frame, after both channels have used them.
        cp = (cp + 1) % chorus[0].Length;
        phase += 2 * Math.PI * settings.ChorusRate / Rate;
        if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
        if (settings.WidthOn && settings.StereoWidth != 1)
        {
            // Mid/side width: 0 collapses to mono, 2 doubles the side signal.
            float mid = (samples[0] + samples[1]) * .5f, side = (samples[0] - samples[1]) * .5f * settings.StereoWidth;
            samples[0] = mid + side; samples[1] = mid - side;
        }
        left = (dryLeft * (1 - settings.Wet) + samples[0] * settings.Wet) * outputGain;
        right = (dryRight * (1 - settings.Wet) + samples[1] * settings.Wet) * outputGain;
        ep = (ep + 1) % echo[0].Length;
        // These counters wrap only near int.MaxValue; every read and write takes them modulo each
        // buffer's own length.
        if (++ra == int.MaxValue) ra = 0;
        if (++rb == int.MaxValue) rb = 0;
    }
}

public static class Mastering
{
/// <summary>
/// Takes interleaved stereo; an odd length or any non-finite sample throws, and empty input returns
/// an empty buffer with zeros.
/// </summary>
public static (float[] Samples, double TargetRmsDb, double PeakDb) Process(float[] stereo, double targetRmsDb = -18, double ceilingDb = -1)
    {
        if (stereo.Length % 2 != 0 || stereo.Any(x => !float.IsFinite(x))) throw new InvalidDataException("Invalid master samples");
        if (targetRmsDb is < -30 or > -8 || ceilingDb is < -6 or > -.1) throw new ArgumentOutOfRangeException(nameof(targetRmsDb));
        if (stereo.Length == 0) return ([], 0, 0);
        double rms = Math.Sqrt(stereo.Sum(x => (double)x * x) / stereo.Length);
        // Linear gain toward the target RMS, capped at 8 (about +18 dB). For example, RMS 0.05
        // with a target of -18 dB gives 0.1259 / 0.05 ≈ 2.52.
        double gain = Math.Min(8, Math.Pow(10, targetRmsDb / 20) / Math.Max(1e-8, rms));
        double ceiling = Math.Pow(10, ceilingDb / 20), lookahead = 1, peak = 0;
        int frames = stereo.Length / 2, window = 240;
        var stereoPeak = new double[frames];
        for (int i = 0; i < frames; i++) stereoPeak[i] = Math.Max(Math.Abs(stereo[i * 2]), Math.Abs(stereo[i * 2 + 1])) * gain;
        var deque = new LinkedList<int>(); var output = new float[stereo.Length];
        for (int right = 0, frame = 0; frame < frames; frame++)
        {
            // A monotonic deque keeps the frame indices of the window [frame, frame + 240] with
            // falling peaks, so its front is the window maximum; 240 frames is 5 ms at 48 kHz.
            while (right < frames && right <= frame + window)
            {
                while (deque.Last is not null && stereoPeak[deque.Last.Value] <= stereoPeak[right]) deque.RemoveLast();
                deque.AddLast(right++);
            }
            while (deque.First is not null && deque.First.Value < frame) deque.RemoveFirst();
            double local = deque.First is null ? 0 : stereoPeak[deque.First.Value];
            double target = local > ceiling ? ceiling / local : 1;
            // Gain reduction drops at once to the lookahead target and then recovers 0.03% of its
            // remaining distance to 1 each frame.
            lookahead = target < lookahead ? target : Math.Min(target, lookahead + (1 - lookahead) * .0003);
            for (int channel = 0; channel < 2; channel++)
            {
                // The final clamp holds any leftover overshoot at the ceiling.
                double value = Math.Clamp(stereo[frame * 2 + channel] * gain * lookahead, -ceiling, ceiling);
                output[frame * 2 + channel] = (float)value; peak = Math.Max(peak, Math.Abs(value));
            }
        }
        // The second value is the applied normalization gain in dB, not the measured loudness.
        return (output, MusicAnalysis.Db(gain), MusicAnalysis.Db(peak));
    }

    public static (double DurationSeconds, double TargetRmsDb, double PeakDb) Export(Session session, string path)
    {
        if (session.Duration <= 0 || session.Duration > 600) throw new InvalidOperationException("Master a session between 0 and 10 minutes long.");
        // Pulls 8192-sample chunks from the mixer until it returns 0, gathering the whole render
        // in memory.
        using var mixer = new SessionMixer(session, 0, true);
        var samples = new List<float>();
        var chunk = new float[8192]; int read;
        while ((read = mixer.Read(chunk, 0, chunk.Length)) > 0) samples.AddRange(chunk.Take(read));
        var processed = Process(samples.ToArray());
        string temporary = path + ".mastering";
        try
        {
            using (var writer = new NAudio.Wave.WaveFileWriter(temporary, new NAudio.Wave.WaveFormat(48000, 16, 2)))
            {
                var bytes = new byte[processed.Samples.Length * 2];
                // Samples are within ±ceiling, at most about 0.989, so scaling by short.MaxValue
                // cannot overflow; each value is stored low byte first.
                for (int i = 0; i < processed.Samples.Length; i++) { short value = (short)Math.Round(processed.Samples[i] * short.MaxValue); bytes[i * 2] = (byte)value; bytes[i * 2 + 1] = (byte)(value >> 8); }
                writer.Write(bytes, 0, bytes.Length);
            }
            // The file is written to a temporary path and then moved over the target, so a failure
            // never leaves a partial file at the target path; the finally block removes the
            // temporary file if the move did not happen.
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return (session.Duration, processed.TargetRmsDb, processed.PeakDb);
    }
}
