/*
 * Builds the editor for one sampled voice: an import button, a waveform for picking a slice, crop
 * and root-note fields, reverse and loop flags, a fine-tune slider and an envelope, the last group
 * folded into an expander. Importing copies the chosen audio into the session media folder and
 * resets the crop to the whole file. Checkbox, root and waveform edits write straight into the
 * shared SampleVoice, while typed crop values only raise the callback until Read parses them.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

public sealed class SampleVoicePanel : StackPanel
{
    private readonly SampleVoice sample;
    private readonly TextBlock file = SoundDesignControls.Label("No sample loaded");
    private readonly TextBox first = new(), last = new();
    private readonly ComboBox root = new();
    private readonly SampleWave wave = new();
    /// <summary>
    /// Length of the loaded file in seconds, set only by LoadWave; Read checks the crop against it,
    /// and it stays 0 while no file is loaded.
    /// </summary>
    private double duration;

    public SampleVoicePanel(MainWindow studio, Window dialog, SampleVoice settings, Action changed)
    {
        sample = settings;
        Children.Add(file);
        var load = new Button { Content = "Load my audio sample" };
        load.Click += (_, _) =>
        {
            try
            {
                var open = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Audio|*.wav;*.mp3;*.flac;*.aif;*.aiff;*.m4a|All files|*.*"
                };
                if (open.ShowDialog(dialog) != true) return;
                var track = new AudioTrack { File = open.FileName };
                AudioFiles.Inspect(track);
                // Files over 600 seconds are refused before anything is copied, so a refused file
                // leaves nothing in the session folder.
                if (track.FileDuration > 600)
                    throw new InvalidOperationException("Choose a sample up to ten minutes.");
                // A fresh GUID gives each import its own name, e.g. take.wav becomes Sample- plus
                // 32 hex digits plus .wav; copying without overwrite makes a clash throw rather
                // than replace media, and the voice points at the copy only after it exists.
                string copy = Path.Combine(studio.SessionMediaFolder,
                    "Sample-" + Guid.NewGuid().ToString("N") + Path.GetExtension(open.FileName));
                File.Copy(open.FileName, copy, false);
                sample.File = copy;
                sample.Start = 0;
                sample.End = track.FileDuration;
                LoadWave();
                changed();
            }
            catch (Exception exception) { StudioDialog.Notice(dialog, exception.Message, "Sample import"); }
        };
        Children.Add(load);
        Children.Add(wave);
        // A drag reports start and end seconds that go straight into the voice and are mirrored
        // with three decimals in invariant culture, so Read parses them back unchanged.
        wave.Selection += (a, b) =>
        {
            sample.Start = a;
            sample.End = b;
            first.Text = a.ToString("0.000", CultureInfo.InvariantCulture);
            last.Text = b.ToString("0.000", CultureInfo.InvariantCulture);
            changed();
        };
        var crop = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        crop.Children.Add(new StackPanel
        {
            Children =
            {
                SoundDesignControls.Label("Start · seconds"), first
            }
        });
        crop.Children.Add(new StackPanel
        {
            Children =
            {
                SoundDesignControls.Label("End · seconds; 0 = full"), last
            }
        });
        crop.Children.Add(new StackPanel
        {
            Children =
            {
                SoundDesignControls.Label("Original root note"), root
            }
        });
        var mappingTools = new StackPanel { Children = { crop } };
        first.Text = sample.Start.ToString("0.000", CultureInfo.InvariantCulture);
        last.Text = sample.End.ToString("0.000", CultureInfo.InvariantCulture);
        first.TextChanged += (_, _) => changed();
        last.TextChanged += (_, _) => changed();
        // Notes are added in order 0 to 127, so the selected index is the root note number itself.
        for (int n = 0; n < 128; n++) root.Items.Add(MusicAnalysis.NoteName(n));
        root.SelectedIndex = sample.RootNote;
        root.SelectionChanged += (_, _) =>
        {
            sample.RootNote = root.SelectedIndex;
            changed();
        };
        var flags = new WrapPanel { Margin = new Thickness(0, 14, 0, 10) };
        var reverse = new CheckBox
        {
            Content = "Reverse",
            IsChecked = sample.Reverse,
            Margin = new Thickness(0, 0, 18, 0)
        };
        reverse.Click += (_, _) =>
        {
            sample.Reverse = reverse.IsChecked == true;
            changed();
        };
        var loop = new CheckBox
        {
            Content = "Loop while note held · short crossfade",
            IsChecked = sample.Loop
        };
        loop.Click += (_, _) =>
        {
            sample.Loop = loop.IsChecked == true;
            changed();
        };
        flags.Children.Add(reverse);
        flags.Children.Add(loop);
        mappingTools.Children.Add(flags);
        SoundDesignControls.Slider(mappingTools, sample, nameof(SampleVoice.Tune), "Fine transpose",
            -36, 36, changed, "st");
        SoundDesignControls.Envelope(mappingTools, sample.Envelope, changed);
        if (sample.File != "") LoadWave();
        Children.Add(SoundDesignControls.Advanced(mappingTools,
            "Advanced · sample tuning, crop & envelope"));
    }

    /// <summary>
    /// Re-inspects the voice's file for its duration and peaks and seeds the waveform selection; an
    /// End of 0 is drawn as the full duration, matching the field label, while the text box still
    /// shows 0.
    /// </summary>
    private void LoadWave()
    {
        var track = new AudioTrack { File = sample.File };
        AudioFiles.Inspect(track);
        duration = track.FileDuration;
        file.Text = Path.GetFileName(sample.File) + " · " + duration.ToString("0.00") +
            " seconds. Drag the waveform to select a slice.";
        wave.Peaks = track.Peaks;
        wave.Duration = duration;
        wave.Start = sample.Start;
        wave.End = sample.End > 0 ? sample.End : duration;
        wave.InvalidateVisual();
        first.Text = sample.Start.ToString("0.000", CultureInfo.InvariantCulture);
        last.Text = sample.End.ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Commits the typed crop and root note, then validates; text that is not an invariant-culture
    /// number makes double.Parse throw, leaving any field already assigned in place.
    /// </summary>
    public void Read()
    {
        sample.Start = double.Parse(first.Text, CultureInfo.InvariantCulture);
        sample.End = double.Parse(last.Text, CultureInfo.InvariantCulture);
        sample.RootNote = root.SelectedIndex;
        sample.Validate();
        // The crop must start before the file ends and may end at most 1 ms past it: with a 4 s
        // file, End 4.0005 passes and 4.002 throws.
        if (sample.File != "" &&
            (sample.Start >= duration || sample.End > duration + .001))
            throw new InvalidDataException("Keep the sample crop inside its waveform.");
        wave.Start = sample.Start;
        wave.End = sample.End > 0 ? sample.End : duration;
        wave.InvalidateVisual();
    }
}
