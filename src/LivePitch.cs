namespace Valvalin;

/// <summary>
/// Streaming mono 48 kHz tuner for the input monitor. Every decision is taken per sample (the pitch
/// of the input is measured every 10 ms of samples, not per device block), so the output does not
/// depend on how the input is split into blocks. The shift runs through a two-tap delay line whose
/// delay never exceeds 32 ms; the taps stay a whole number of the sung note's periods apart, so
/// their cross-fade adds two copies of the same waveform.
/// </summary>
public sealed class LivePitch
{
    const int Rate = 48000, History = 4096, Window = 2048, Hop = 480, MinDelay = 48, MaxSpan = 1440;
    readonly PitchSettings settings;
    readonly float[] history = new float[History], frame = new float[Window];
    readonly double retune;
    long written;
    double desired, shift, phase = .5, span = MaxSpan;

    public LivePitch(PitchSettings settings)
    {
        ValvalinPitchEngine.ValidateSettings(settings);
        this.settings = settings;
        // RetuneMs is the time constant of the glide toward the target; 0 snaps at once.
        retune = settings.RetuneMs <= 0 ? 1 : 1 - Math.Exp(-1 / (settings.RetuneMs * Rate / 1000));
    }

    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int n = 0; n < input.Length; n++)
        {
            history[written++ & (History - 1)] = input[n];
            if (written >= Window && written % Hop == 0) Measure();
            shift += (desired - shift) * retune;
            // A rising ratio shortens the delay; each tap wraps within the span, and the two taps
            // half a span apart cross-fade so a wrap is never heard.
            double ratio = Math.Pow(2, shift / 12);
            phase = (phase + (1 - ratio) / span) % 1; if (phase < 0) phase += 1;
            double second = (phase + .5) % 1;
            output[n] = (float)(Tap(phase) * Fade(phase) + Tap(second) * Fade(second));
        }
    }

    static double Fade(double position) => 1 - Math.Abs(2 * position - 1);

    double Tap(double position)
    {
        double delay = MinDelay + position * span, at = written - 1 - delay;
        if (at < 0) return 0;
        long whole = (long)Math.Floor(at); double part = at - whole;
        return history[whole & (History - 1)] * (1 - part) + history[(whole + 1) & (History - 1)] * part;
    }

    void Measure()
    {
        for (int i = 0; i < Window; i++) frame[i] = history[(written - Window + i) & (History - 1)];
        var pitch = MusicAnalysis.DetectPitch(frame, Rate, 0, Window);
        // Unvoiced input and uncertain frames glide back to no shift.
        if (pitch.Hertz <= 0 || pitch.Confidence < .5) { desired = 0; return; }
        // Half a span becomes a whole number of periods; the phase is rescaled so the first tap's
        // delay does not move, and the second lands in phase with it.
        double period = Rate / pitch.Hertz;
        if (period <= MaxSpan / 2) { double next = 2 * period * Math.Floor(MaxSpan / 2 / period); phase = phase * span / next % 1; span = next; }
        desired = settings.Strength * (ValvalinPitchEngine.NearestNote(pitch.Midi, settings) - pitch.Midi);
    }
}
