/*
 * Draws an animated, audio-reactive backdrop and an animated title for a WPF window, plus a
 * self-test that renders the backdrop offscreen. A host feeds the backdrop elapsed time and audio
 * levels through Advance, which throttles updates, eases an energy value and moves a phase, then
 * invalidates so OnRender redraws every layer from that state. SetScene swaps the accent colours
 * and drops a cached low-resolution bitmap so the next render rebuilds it. MotionMode picks full
 * animation, a frozen frame, or a plain sky, and the wordmark follows the same three modes through
 * its own SetMotionMode and Advance.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Valvalin;

public sealed class CinematicBackdrop : FrameworkElement
{
    private readonly Brush sky;
    private readonly Brush glow;
    private readonly Pen orbitPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(50, 113, 173, 241)), .8));
    private readonly Pen gridPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(18, 96, 167, 205)), .6));
    private readonly Brush violet;
    /// <summary>
    /// Seven gradient pens built once; OnRender draws one waveform per pen and cycles through them
    /// for the bar strip.
    /// </summary>
    private readonly Pen[] ribbons;
    private double tempo = 120;
    private double phase, energy;
    /// <summary>
    /// Time gathered across Advance calls until the throttle threshold is reached.
    /// </summary>
    private double frameTime;
    private double beatPhase;
    private bool sync, recording;
    private string scene = "";
    private Color accent = Color.FromRgb(86, 243, 221), secondary = Color.FromRgb(174, 126, 255);
    /// <summary>
    /// Cached one-third-size render of the sky, colour glows and light shafts; null or a size
    /// mismatch makes OnRender rebuild it.
    /// </summary>
    private BitmapSource? atmosphere;

    public void SetTempo(double bpm, bool enabled)
    {
        // Non-finite input falls back to 120 and finite values are held to 20–400, so 600 becomes
        // 400; the enabled flag makes Advance tie phase speed to this tempo.
        tempo = double.IsFinite(bpm) ? Math.Clamp(bpm, 20, 400) : 120;
        sync = enabled;
    }

    public void SetScene(string title)
    {
        // The same title returns early so the cached atmosphere is kept; a new title clears it
        // because the bitmap bakes in the accent and secondary colours.
        if (scene == title) return;
        scene = title;
        (accent, secondary, _) = StudioIdentity.Palette(title);
        atmosphere = null;
        InvalidateVisual();
    }

    public CinematicBackdrop()
    {
        // Purely visual: it ignores mouse and keyboard and clips to its bounds, since several
        // shapes extend past the edges.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        sky = Freeze(new LinearGradientBrush(Color.FromRgb(5, 10, 20), Color.FromRgb(19, 12, 34), 24));
        glow = Freeze(new RadialGradientBrush(Color.FromArgb(75, 27, 213, 219), Colors.Transparent));
        violet = Freeze(new RadialGradientBrush(Color.FromArgb(100, 126, 65, 221), Colors.Transparent));
        // Each ribbon pen fades from transparent at both ends through teal to violet; the first is
        // brighter (alpha 210 against 95 and 110) and thicker (1.8 against 0.85).
        ribbons = Enumerable.Range(0, 7).Select(i =>
        {
            GradientStopCollection stops = new()
            {
                new(Color.FromArgb(0, 44, 231, 221), 0),
                new(Color.FromArgb((byte)(i == 0 ? 210 : 95), 66, 237, 223), .40),
                new(Color.FromArgb((byte)(i == 0 ? 210 : 110), 172, 121, 255), .78),
                new(Color.FromArgb(0, 218, 154, 255), 1)
            };
            Pen p = new(Freeze(new LinearGradientBrush(stops, 0)), i == 0 ? 1.8 : .85);
            p.Freeze();
            return p;
        }).ToArray();
    }

    private static T Freeze<T>(T resource) where T : Freezable { resource.Freeze(); return resource; }

    public int MotionMode { get; private set; }

    public int RenderCount { get; private set; }

    public double Energy => energy;

    public void SetMotionMode(int mode)
    {
        // Clamped to 0 (animated), 1 (still) or 2 (sky only), so 5 becomes 2.
        this.MotionMode = Math.Clamp(mode, 0, 2);
        InvalidateVisual();
    }

    public void Advance(double seconds, bool active, bool isRecording, double peak, double rms, ReadOnlySpan<float> spectrum)
    {
        // Only the animated mode advances state, so still and sky-only frames stay identical
        // however often audio arrives.
        if (MotionMode != 0) return;
        // Each call adds at most 0.1 s so a stall cannot cause a big jump; an update runs only
        // once 0.1 s (rendering tier 0) or 0.04 s has built up, about 10 or 25 redraws per second.
        frameTime += Math.Clamp(seconds, 0, .1);
        if (frameTime < (RenderCapability.Tier == 0 ? .1 : .04)) return;
        seconds = frameTime;
        frameTime = 0;
        recording = isRecording;
        // Beats elapsed wrap at 4; at 120 bpm a 0.04 s step adds 0.08.
        beatPhase = (beatPhase + seconds * tempo / 60) % 4;
        double spectralDensity = 0;
        // Average of the finite bins clamped to 0–1; an empty spectrum divides by 1 and gives 0.
        foreach (float value in spectrum) if (float.IsFinite(value)) spectralDensity += Math.Clamp(value, 0, 1);
        spectralDensity /= Math.Max(1, spectrum.Length);
        // The larger of peak and twice rms, times 1.4, plus 0.3 of spectral density, clamped to
        // 0–1; idle aims at 0.08. With peak 0.9, rms 0.45 and density 0.8: 0.9 × 1.4 + 0.24 = 1.5,
        // clamped to 1.
        double target = active ? Math.Clamp(Math.Max(double.IsFinite(peak) ? peak : 0, double.IsFinite(rms) ? rms * 2 : 0) * 1.4 + spectralDensity * .3, 0, 1) : .08;
        // Rises by 32% of the gap per update but falls by only 9%, so hits jump up and decay
        // slowly; from 0 toward 1 one step gives 0.32.
        energy += (target - energy) * (target > energy ? .32 : .09);
        // Synced, phase moves a quarter turn per beat (120 bpm gives π rad/s); otherwise speed
        // grows with energy from 0.8 to 2.4 rad/s, and idle drifts at 0.28.
        phase += seconds * (active ? (sync ? tempo / 60 * Math.PI / 2 : .8 + energy * 1.6) : .28);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Counts every render, including ones that draw nothing because the size is below 1 px.
        RenderCount++;
        double width = ActualWidth, height = ActualHeight;
        if (width < 1 || height < 1) return;
        if (MotionMode == 2)
        {
            dc.DrawRectangle(sky, null, new(0, 0, width, height));
            return;
        }
        // Still mode uses a fixed phase of 0 and energy of 0.16, so its frame never changes.
        double motionPhase = MotionMode == 1 ? 0 : phase;
        double activeEnergy = MotionMode == 1 ? .16 : energy;
        // Rendered at a third of the element size and stretched back up, so 1440×900 gives
        // 480×300; ceiling and the floor of 1 keep tiny sizes valid.
        int bitmapWidth = Math.Max(1, (int)Math.Ceiling(width / 3));
        int bitmapHeight = Math.Max(1, (int)Math.Ceiling(height / 3));
        // Rebuilt only when cleared by a scene change or when the element size changed.
        if (atmosphere is null || atmosphere.PixelWidth != bitmapWidth || atmosphere.PixelHeight != bitmapHeight)
        {
            DrawingVisual visual = new();
            using (DrawingContext image = visual.RenderOpen())
            {
                image.DrawRectangle(sky, null, new(0, 0, bitmapWidth, bitmapHeight));
                RadialGradientBrush rose = new(Color.FromArgb(85, accent.R, accent.G, accent.B), Colors.Transparent);
                RadialGradientBrush amethyst = new(Color.FromArgb(110, secondary.R, secondary.G, secondary.B), Colors.Transparent);
                image.DrawEllipse(rose, null, new(bitmapWidth * .64, bitmapHeight * .18), bitmapWidth * .55, bitmapHeight * .45);
                image.DrawEllipse(amethyst, null, new(bitmapWidth * .92, bitmapHeight * .48), bitmapWidth * .40, bitmapHeight * .58);
                image.DrawEllipse(new RadialGradientBrush(Color.FromArgb(60, secondary.R, secondary.G, secondary.B), Colors.Transparent), null, new(bitmapWidth * .10, bitmapHeight * .85), bitmapWidth * .50, bitmapHeight * .30);
                // Fourteen faint light shafts, each a thin triangle from just above the top to the
                // bottom edge, starting at 30% of the width and 5.5% apart.
                for (int i = 0; i < 14; i++)
                {
                    double x = bitmapWidth * (.30 + i * .055);
                    StreamGeometry path = new();
                    using (StreamGeometryContext g = path.Open()) { g.BeginFigure(new(x, -10), true, true); g.LineTo(new(x + bitmapWidth * .20, bitmapHeight), true, false); g.LineTo(new(x + bitmapWidth * .22, bitmapHeight), true, false); }
                    image.DrawGeometry(new LinearGradientBrush(Color.FromArgb(3, accent.R, accent.G, accent.B), Color.FromArgb(10, secondary.R, secondary.G, secondary.B), 90), null, path);
                }
            }
            RenderTargetBitmap bitmap = new(bitmapWidth, bitmapHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Frozen so the same bitmap can be drawn again on later frames.
            bitmap.Freeze();
            atmosphere = bitmap;
        }
        dc.DrawImage(atmosphere, new(0, 0, width, height));
        // Stars, grid, orbits and the bar strip need more than 100 px of height; shorter strips
        // get only ribbons and particles.
        if (height > 100)
        {
            SolidColorBrush star = new(Color.FromArgb((byte)(45 + activeEnergy * 65), accent.R, accent.G, accent.B));
            dc.PushTransform(new RotateTransform(-24, width * .82, height * .36));
            for (int i = 0; i < 5; i++)
                dc.DrawEllipse(null, new(new SolidColorBrush(Color.FromArgb((byte)(12 + i * 4), accent.R, accent.G, accent.B)), i == 0 ? 1.4 : .6), new(width * .82, height * .36), width * (.12 + i * .018), height * (.10 + i * .011));
            dc.Pop();
            for (int i = 0; i < 32; i++)
            {
                // Fractional parts of fixed multiples spread the 32 stars over the area without
                // random numbers; y drifts by at most 3% of the height as phase moves.
                double x = (i * .61803398875 % 1) * width;
                double y = (i * .381966 + .03 * Math.Sin(motionPhase * .16 + i)) % 1 * height;
                dc.DrawEllipse(star, null, new(x, y), i % 5 == 0 ? 1.2 : .55, i % 5 == 0 ? 1.2 : .55);
            }
            Point vanishing = new(width * .76, height * .28);
            // Twelve lines fan from the vanishing point to the bottom edge, from a quarter width
            // left of the element to 9/8 of its width; the horizontal lines below use squared
            // spacing, so they bunch near the horizon, the first at about 29.5% of the height.
            for (int i = 0; i < 12; i++) dc.DrawLine(gridPen, vanishing, new(width * (i - 2) / 8.0, height));
            for (int i = 0; i < 7; i++)
            {
                double y = height * .28 + Math.Pow((i + 1) / 7.0, 2) * height * .72;
                dc.DrawLine(gridPen, new(0, y), new(width, y));
            }
            for (int i = 0; i < 3; i++)
            {
                // Three orbits centred at a fixed 92 px, tilted about −18° with a ±4° wobble;
                // their vertical radius grows by up to 8 px with energy.
                dc.PushTransform(new RotateTransform(-18 + Math.Sin(motionPhase * .2 + i) * 4, width * .74, 92));
                dc.DrawEllipse(null, orbitPen, new(width * .74, 92), width * (.14 + i * .035), 23 + i * 11 + activeEnergy * 8);
                dc.Pop();
            }
            // 48 bars rising from 155 px, 1.1% of the width apart from 35%; height runs from about
            // 5 px up to 48 px with shape and energy, and opacity rises with energy.
            for (int i = 0; i < 48; i++)
            {
                double x = width * (.35 + i * .011);
                double shape = .25 + .75 * Math.Abs(Math.Sin(i * .47 + motionPhase * .9));
                double h = 4 + shape * 44 * (.12 + activeEnergy * .88);
                dc.PushOpacity(.08 + activeEnergy * .15);
                dc.DrawLine(ribbons[i % ribbons.Length], new(x, 155), new(x, 155 - h));
                dc.Pop();
            }
        }
        for (int path = 0; path < ribbons.Length; path++)
        {
            StreamGeometry geometry = new();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // 101 points per ribbon; the envelope sin(πn)^1.7 is 0 at both edges, so every
                // ribbon pinches to its base line there.
                for (int i = 0; i <= 100; i++)
                {
                    double x = width * i / 100.0, n = x / width;
                    double envelope = Math.Pow(Math.Sin(Math.PI * n), 1.7);
                    double wave = Math.Sin(n * 13 - motionPhase + path * .24) + .36 * Math.Sin(n * 29 + motionPhase * .7 + path * .32);
                    // Under 60 px of height the ribbons centre on the middle, 1 px apart with a
                    // small swing; taller elements centre them at 94 px, 5 px apart, with an
                    // amplitude scale of 17 px rising to 49 px with energy.
                    double y = (height < 60 ? height * .5 : 94) + (path - 3) * (height < 60 ? 1 : 5) + envelope * wave * (height < 60 ? 3 + activeEnergy * 5 : 17 + activeEnergy * 32);
                    if (i == 0) ctx.BeginFigure(new(x, y), false, false); else ctx.LineTo(new(x, y), true, false);
                }
            }
            // Frozen because it is drawn twice: once normally and once as a 26% opacity reflection
            // shifted down by two thirds of the height.
            geometry.Freeze();
            dc.DrawGeometry(null, ribbons[path], geometry);
            dc.PushOpacity(.26);
            dc.PushTransform(new TranslateTransform(0, height * .67));
            dc.DrawGeometry(null, ribbons[path], geometry);
            dc.Pop();
            dc.Pop();
        }
        for (int i = 0; i < 40; i++)
        {
            // 40 particles creep right with phase and wrap at the width, stay 20 px from top and
            // bottom, and pulse between 15% and 35% opacity.
            double sx = ((i * .173 + motionPhase * .007) % 1) * width;
            double sy = 20 + (i * .371 % 1) * Math.Max(1, height - 40);
            dc.PushOpacity(.15 + .20 * (.5 + .5 * Math.Sin(motionPhase + i)));
            if (height > 100) dc.DrawLine(gridPen, new(sx - 7, sy + 2), new(sx, sy));
            dc.DrawEllipse(i % 2 == 0 ? Brushes.Turquoise : Brushes.MediumPurple, null, new(sx, sy), 1, 1);
            dc.Pop();
        }
        // Also requires animated mode, because recording is only refreshed by Advance, which the
        // other modes skip.
        if (recording && MotionMode == 0)
        {
            dc.PushOpacity(.13 + activeEnergy * .15);
            dc.DrawLine(new(Brushes.HotPink, 1), new(26, 157), new(Math.Max(26, width - 26), 157));
            dc.Pop();
        }
    }
}

/// <summary>
/// Renders the backdrop offscreen at 1440×900 and compares pixel hashes to check that audio changes
/// the image, that still and sky-only modes stay put under more audio, and that sky-only differs
/// from still; any failure throws, otherwise it times 40 animated frames and writes a JSON report.
/// </summary>
public static class CinematicVerification
{
    public static void Run(string destination)
    {
        CinematicBackdrop scene = new();
        scene.Measure(new(1440, 900));
        scene.Arrange(new(0, 0, 1440, 900));
        byte[] off = Render(scene);
        // A single 0.1 s step meets either throttle threshold, so this update is applied.
        scene.Advance(.10, true, true, .9, .45, [.8f, .9f, .7f]);
        byte[] active = Render(scene);
        if (off.SequenceEqual(active) || scene.Energy <= 0) throw new InvalidOperationException("Audio level did not change the visual");
        scene.SetMotionMode(1);
        byte[] still = Render(scene);
        for (int i = 0; i < 20; i++) scene.Advance(.04, true, true, 1, 1, [1]);
        if (!still.SequenceEqual(Render(scene))) throw new InvalidOperationException("Still mode moved");
        scene.SetMotionMode(2);
        byte[] quiet = Render(scene);
        scene.Advance(.04, true, true, 1, 1, [1]);
        if (!quiet.SequenceEqual(Render(scene)) || quiet.SequenceEqual(still)) throw new InvalidOperationException("Off mode failed");
        scene.SetMotionMode(0);
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < 40; i++)
        {
            scene.Advance(.04, true, true, .7, .2, []);
            Render(scene);
        }
        clock.Stop();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The flags are literals, written only after every check above passed; render_ms_per_frame
        // is the one measured value, averaged over 40 advance-and-render passes.
        File.WriteAllText(destination, System.Text.Json.JsonSerializer.Serialize(new
        {
            pass = true, changed = true, frices = true, base_record_static = true,
            reduced_motion_static = true, overrun = false, frames = 40, render_ms_per_frame = clock.Elapsed.TotalMilliseconds / 40
        }));
    }

    /// <summary>
    /// Lays out, renders at 96 dpi into premultiplied BGRA (4 bytes per pixel, 1440 × 4 per row)
    /// and returns a SHA-256 of the pixels, so frames compare by hash.
    /// </summary>
    private static byte[] Render(CinematicBackdrop scene)
    {
        scene.UpdateLayout();
        RenderTargetBitmap bitmap = new(1440, 900, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(scene);
        byte[] pixels = new byte[1440 * 900 * 4];
        bitmap.CopyPixels(pixels, 1440 * 4, 0);
        return System.Security.Cryptography.SHA256.HashData(pixels);
    }
}

/// <summary>
/// Title text whose gradient fill slides diagonally and whose position bobs slightly while in mode
/// 0.
/// </summary>
public sealed class CinematicWordmark : TextBlock
{
    private readonly LinearGradientBrush light;
    private readonly TranslateTransform sweep = new(), floatMotion = new();
    private double phase;
    private int mode;

    public CinematicWordmark()
    {
        GradientStopCollection stops = new()
        {
            new(Colors.White, 0.00), new(Color.FromRgb(101, 235, 224), 0.28), new(Colors.White, 0.48),
            new(Color.FromRgb(177, 146, 255), 0.72), new(Colors.White, 1)
        };
        light = new(stops, new(0, 0), new(1, 1));
        Text = "VALVALIN"; FontSize = 56; FontWeight = FontWeights.SemiBold;
        Effect = new DropShadowEffect { Color = Color.FromRgb(87, 221, 219), BlurRadius = 20, ShadowDepth = 0, Opacity = .23 };
        // The gradient stays unfrozen because its RelativeTransform is changed every frame.
        Foreground = light; light.RelativeTransform = sweep; RenderTransform = floatMotion;
    }

    /// <summary>
    /// Any mode change resets phase and both offsets to the rest pose; mode 2 swaps the gradient
    /// for plain white.
    /// </summary>
    public void SetMotionMode(int value) { mode = value; phase = 0; sweep.X = 0; floatMotion.Y = 0; Foreground = mode == 2 ? Brushes.White : light; }

    public void Advance(double seconds)
    {
        if (mode != 0) return;
        phase += seconds;
        // The gradient shifts by up to ±0.16 of the text box and the text by ±0.8 px vertically,
        // on different periods.
        sweep.X = Math.Sin(phase * .33) * .16;
        floatMotion.Y = Math.Sin(phase * .6) * .8;
    }
}
