/*
 * A WPF dialog edits a six-voice, sixteen-step drum pattern across four banks and turns it into a
 * MIDI pattern. Grid clicks write velocities into the current bank's Steps array, and Paint
 * redraws every toggle from that array, so the array holds the state, not the toggles' IsChecked.
 * The sequence text, repeats and swing are copied into the project only when Read runs, which
 * happens each time Pattern is read. Preview renders that pattern to a WAV in the session media
 * folder on a worker thread and plays it. Closing the window disposes the audio engine.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;

namespace Valvalin;

public sealed class BeatStudioWindow : Window
{
    private bool windowClosed;
    readonly BeatProject document;
    /// <summary>
    /// Indexed [voice, step]; the matching slot in a bank's flat Steps array is voice * 16 + step.
    /// </summary>
    readonly ToggleButton[,] steps = new ToggleButton[6, 16];
    readonly Button[] banks = new Button[4];
    /// <summary>
    /// Index of the bank being edited, 0 to 3; clicks, presets, copy and paste all act on
    /// document.Pages[page].
    /// </summary>
    int page;
    /// <summary>
    /// Null until Copy runs, and Paste throws while it is null.
    /// </summary>
    int[]? clipboard;
    readonly Slider swing;
    readonly ComboBox repeats;
    readonly TextBox order;
    readonly AudioEngine audio;
    readonly MainWindow studio;
    readonly double bpm;
    readonly TextBlock status;
    public BeatStudioWindow(MainWindow owner, double bpm = 120, BeatProject? project = null)
    {
        studio = owner; this.bpm = bpm; audio = new AudioEngine();
        // The window edits its own copy; the caller reads Pattern only after DialogResult is true.
        document = project is null ? new BeatProject() : System.Text.Json.JsonSerializer.Deserialize<BeatProject>(System.Text.Json.JsonSerializer.Serialize(project))!;
        // WPF throws if Owner is set to a window that has never been shown, so the owner is
        // attached only once it has loaded.
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "BEAT DIRECTOR / DRUM STEPS"; Width = 1100; Height = 820; MinWidth = 900; MinHeight = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(SoundDesignControls.Label("VALVALIN / BEAT DIRECTOR", 28));
        root.Children.Add(SoundDesignControls.Label("Click a step to add a hit, again for an accent, again to clear. Click a drum name to shape its sound. Four banks, one bar each, play in the sequence below.", 12));
        var bankRow = new WrapPanel();
        // The loop variable is copied into bank so each handler captures its own index; capturing
        // b directly would give every button the final value 4.
        for (var b = 0; b < 4; b++) { var bank = b; banks[b] = new Button { Content = "Bank " + (char)('A' + b), MinWidth = 90 }; banks[b].Click += (_, _) => { page = bank; Paint(); }; bankRow.Children.Add(banks[b]); }
        root.Children.Add(bankRow);
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        for (var s = 0; s < 16; s++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var v = 0; v < 6; v++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            var voice = v;
            var name = B(BeatStudio.Voices[v], () =>
            {
                var pad = new DrumPadWindow(studio, voice, document.Pads[voice]);
                // The pad is replaced only when the pad dialog is confirmed, so cancelling it
                // leaves the old sound.
                if (pad.ShowDialog() == true) document.Pads[voice] = pad.Pad;
            });
            name.ToolTip = "Shape this drum, or load and crop your own sample.";
            Grid.SetRow(name, v); grid.Children.Add(name);
            for (var s = 0; s < 16; s++)
            {
                var step = s;
                // Empty becomes a hit (100), a hit becomes an accent (120), an accent clears.
                var toggle = new ToggleButton { Margin = new Thickness(s % 4 == 0 ? 6 : 2, 2, 2, 2) };
                // Traced: 0 becomes 100, 100 becomes 120 (100 < 110), and 120 becomes 0. A preset
                // kick at 110 is not below 110, so one click clears it.
                toggle.Click += (_, _) => { var steps = document.Pages[page].Steps; var at = voice * 16 + step; steps[at] = steps[at] == 0 ? 100 : steps[at] < 110 ? 120 : 0; Paint(); };
                steps[v, s] = toggle; Grid.SetRow(toggle, v); Grid.SetColumn(toggle, s + 1); grid.Children.Add(toggle);
            }
        }
        root.Children.Add(grid);
        var arrange = new WrapPanel();
        arrange.Children.Add(SoundDesignControls.Label("SEQUENCE", 12));
        // Bank indices are shown as letters, so an Order of [0, 0, 1] displays as "A,A,B".
        order = new TextBox { Text = string.Join(",", document.Order.Select(n => (char)('A' + n))), Width = 220 };
        arrange.Children.Add(order);
        arrange.Children.Add(SoundDesignControls.Label("REPEATS", 12));
        repeats = new ComboBox { Width = 70 };
        for (var r = 1; r <= 8; r++) repeats.Items.Add(r);
        // The selection matches only a boxed int from 1 to 8; any other Repeats leaves nothing
        // selected, and Read then falls back to 1.
        repeats.SelectedItem = document.Repeats;
        arrange.Children.Add(repeats);
        arrange.Children.Add(SoundDesignControls.Label("SWING", 12));
        swing = new Slider { Minimum = 0, Maximum = .6, Value = document.Swing, Width = 180 };
        arrange.Children.Add(swing);
        root.Children.Add(arrange);
        var presets = new WrapPanel();
        foreach (var name in new[] { "Four on the floor", "Half-time", "Broken beat", "Clear" }) { var preset = name; presets.Children.Add(B(preset, () => Preset(preset))); }
        root.Children.Add(presets);
        status = SoundDesignControls.Label("", 12);
        var actions = new WrapPanel();
        actions.Children.Add(B("Copy bank", Copy));
        actions.Children.Add(B("Paste bank", Paste));
        actions.Children.Add(B("Chop a sample onto pads", Chop));
        var play = new Button { Content = "▶ Hear beat" };
        play.Click += async (_, _) =>
        {
            try
            {
                audio.StopPlayback();
                var pattern = Pattern;
                if (pattern.Notes.Count == 0) throw new InvalidOperationException("Turn on a step first.");
                var file = Path.Combine(studio.SessionMediaFolder, $"Beat-preview-{Guid.NewGuid():N}.wav");
                // Rendering runs off the UI thread so the window stays responsive while the WAV is
                // written.
                await Task.Run(() => MidiStudio.Render(pattern, bpm, file));
                // Audio is disposed when the window closes, so a render that finishes later must not play.
                if (windowClosed) return;
                var track = new AudioTrack { File = file }; AudioFiles.Inspect(track);
                await audio.PlayAsync(new Session { Bpm = bpm, Tracks = [track] }, 0, -1);
            }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        actions.Children.Add(play);
        actions.Children.Add(B("■ Stop", StopAudio));
        actions.Children.Add(B("Keep beat", SaveAndClose));
        var cancel = new Button { Content = "Cancel", IsCancel = true }; actions.Children.Add(cancel);
        root.Children.Add(actions);
        root.Children.Add(status);
        // The handler method is also named Closed, so base.Closed names the window event.
        base.Closed += Closed;
        Paint();
        StudioChrome.Apply(this, new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, owner.CinematicMotionMode);
    }
    /// <summary>
    /// Each read runs Read first, so it copies the current controls into the document and can throw
    /// on a bad sequence.
    /// </summary>
    public MidiPattern Pattern
    {
        get
        {
            Read();
            return document.ToMidi();
        }
    }

    void Read()
    {
        // Tokens split on comma, space, semicolon or dash, and each single letter maps to a bank
        // index, so "a b-C" gives [0, 1, 2]. A longer token becomes -1 instead of being dropped,
        // and the list then goes to Validate.
        document.Order = order.Text.Split([',', ' ', ';', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Length == 1 ? char.ToUpperInvariant(s[0]) - 'A' : -1).ToList();
        document.Repeats = (int)(repeats.SelectedItem ?? 1);
        document.Swing = swing.Value;
        document.Validate();
        // Example: five banks with 8 repeats gives 40 bars and throws; callers catch this and show
        // the message in the status line.
        if (document.Order.Count * document.Repeats > 32)
            throw new InvalidOperationException("Arrange up to 32 bars per clip. Add more beat clips to extend the song.");
    }

    void Paint()
    {
        for (var v = 0; v < 6; v++) for (var s = 0; s < 16; s++)
        {
            var velocity = document.Pages[page].Steps[v * 16 + s];
            steps[v, s].IsChecked = velocity > 0;
            // The diamond marks accents and also preset kicks, which sit at exactly 110.
            steps[v, s].Content = velocity == 0 ? "·" : velocity >= 110 ? "◆" : "●";
            // Empty steps sit at .70; a hit at 100 gives about .55 + .787 × .45 ≈ .90, and an
            // accent at 120 about .98.
            steps[v, s].Opacity = velocity == 0 ? .70 : .55 + velocity / 127.0 * .45;
            steps[v, s].ToolTip = $"{BeatStudio.Voices[v]} · step {s + 1} · velocity {velocity}";
        }
        for (var bank = 0; bank < 4; bank++)
            banks[bank].Background = new SolidColorBrush(bank == page ? Color.FromRgb(36, 99, 97) : Color.FromRgb(31, 40, 58));
        status.Text = $"Editing bank {(char)('A' + page)}. Sequence example: A,A,B,C. Each bank is one bar.";
    }

    void Preset(string name)
    {
        var steps = document.Pages[page].Steps;
        // Only the current bank is wiped; the other banks are untouched.
        Array.Clear(steps);
        if (name == "Clear") { Paint(); return; }
        // Any name besides the first two, including "Broken beat", takes the last kick list.
        var kick = name == "Four on the floor" ? new[] { 0, 4, 8, 12 } : name == "Half-time" ? new[] { 0, 7, 10 } : new[] { 0, 6, 10 };
        var snare = name == "Half-time" ? new[] { 8 } : new[] { 4, 12 };
        foreach (var s in kick) steps[s] = 110;
        // The second row's hits start at offset 16, the row width.
        foreach (var s in snare) steps[16 + s] = 100;
        // In Half-time the third row gets every step, alternating 85 and 60; in the others s steps
        // by 2, so it is always even and every hit is 85.
        for (var s = 0; s < 16; s += name == "Half-time" ? 1 : 2) steps[32 + s] = s % 2 == 0 ? 85 : 60;
        if (name == "Four on the floor") foreach (var s in new[] { 2, 6, 10, 14 }) steps[48 + s] = 80;
        Paint();
    }

    void Chop()
    {
        var dialog = new OpenFileDialog { Filter = "Audio|*.wav;*.mp3;*.flac;*.aif;*.aiff;*.m4a" };
        if (dialog.ShowDialog(this) != true) return;
        var track = new AudioTrack { File = dialog.FileName };
        AudioFiles.Inspect(track);
        // The exception reaches the catch inside B and is shown in the status line.
        if (track.FileDuration <= 0.03 || track.FileDuration > 600) throw new InvalidOperationException("Choose audio from 30 ms to ten minutes.");
        // A new name in the session media folder means the copy never overwrites, and the chosen
        // file itself is left unchanged.
        var file = Path.Combine(studio.SessionMediaFolder, "Chops-" + Guid.NewGuid().ToString("N") + Path.GetExtension(dialog.FileName));
        File.Copy(dialog.FileName, file, false);
        // For a 3-second file, pad 0 plays 0 to 0.5 s and pad 5 plays 2.5 to 3.0 s; all six pads
        // lose any earlier sample.
        for (var i = 0; i < 6; i++) document.Pads[i].Sample = new SampleVoice
        {
            File = file,
            Start = track.FileDuration * i / 6,
            End = track.FileDuration * (i + 1) / 6,
            RootNote = BeatStudio.Notes[i],
            Envelope = new VoiceEnvelope { Attack = 0.001, Decay = 0, Sustain = 1, Release = 0.01 }
        };
        status.Text = "Six equal slices mapped across pads. Click a drum name to refine crop, root, pitch or envelope. Original audio is preserved.";
    }

    Button B(string name, Action action)
    {
        var b = new Button { Content = name };
        // Every button built here stops playback before acting and reports exceptions in the
        // status line.
        b.Click += (_, _) => { try { audio.StopPlayback(); action(); } catch (Exception exception) { status.Text = exception.Message; } };
        return b;
    }

    void Copy()
    {
        // The clone keeps the clipboard independent of later edits to the bank.
        clipboard = (int[])document.Pages[page].Steps.Clone();
        status.Text = "Copied pattern " + (char)('A' + page);
    }

    void Paste()
    {
        if (clipboard is null) throw new InvalidOperationException("Copy a bank first.");
        // The spread makes a fresh array, so pasting into two banks gives each its own copy.
        document.Pages[page].Steps = [.. clipboard];
        Paint();
    }

    void StopAudio()
    {
        audio.StopPlayback();
    }

    void SaveAndClose()
    {
        // Reading Pattern runs Read, so a bad sequence or an empty beat throws before DialogResult
        // is set.
        if (Pattern.Notes.Count == 0) throw new InvalidOperationException("Turn on a step first.");
        DialogResult = true;
    }

    void Closed(object? _, EventArgs _2)
    {
        // The preview handler checks this flag after rendering, so nothing plays on the disposed
        // engine.
        windowClosed = true;
        audio.Dispose();
    }
}
