/*
 * Builds the recovery dialog in code and lets the user repair unfinished takes one at a time
 * through RecordingJournal.RepairCopy. The takes list and the ListBox items stay index-aligned, so
 * a repair removes the same index from both.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

/// <summary>
/// Take Vault: the takes whose recording never finished. Repair writes a new WAV from each take's
/// last checkpoint into the session's media folder and leaves the damaged file as it is; a repaired
/// take leaves the list, and the studio imports Recovered after DialogResult is true.
/// </summary>
public sealed class RecordingRecoveryWindow : Window
{
    /// <summary>
    /// Pairs of the damaged take's path and the new file written for it, in repair order.
    /// </summary>
    public List<(string Take, string File)> Recovered { get; } = [];

    public RecordingRecoveryWindow(MainWindow owner, IEnumerable<RecordingCheckpoint> pending)
    {
        var takes = pending.ToList();
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "VAULT / RECOVER UNFINISHED TAKES"; Width = 820; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(28) };
        root.Children.Add(SoundDesignControls.Label("EVERY TAKE COUNTS.", 30));
        root.Children.Add(SoundDesignControls.Label("Takes that stopped before their file was finished (a crash, a power cut, a full disk). Repair copies the audio that reached the disk into a new file; the original is never changed.", 13));
        var list = new ListBox { Height = 260, Background = new SolidColorBrush(Color.FromRgb(12, 22, 37)), Foreground = Brushes.LightCyan };
        // Seconds kept are data bytes over bytes per second; at 48000 Hz, 2 channels and 24 bits
        // that is 288000 per second, so 2880000 bytes shows 10.0 s. Math.Max keeps a zeroed format
        // from dividing by zero.
        foreach (var take in takes)
            list.Items.Add($"{Path.GetFileName(take.File)} · {take.DataBytes / (double)Math.Max(1, take.SampleRate * take.Channels * take.BitsPerSample / 8):0.0} s kept · {take.Updated.ToLocalTime():g}");
        if (takes.Count > 0) list.SelectedIndex = 0;
        root.Children.Add(list);
        var status = SoundDesignControls.Label(takes.Count == 0 ? "No unfinished takes. Everything you recorded was saved completely." : "Select a take, then Repair.", 12);
        root.Children.Add(status);
        var actions = new WrapPanel();
        var repair = new Button { Content = "Repair selected take", IsEnabled = takes.Count > 0 };
        repair.Click += (_, _) =>
        {
            try
            {
                int index = list.SelectedIndex;
                if (index < 0) throw new InvalidOperationException("Select a take first.");
                // RepairCopy throws when no checkpoint or data chunk is found; the catch below
                // shows its message and the take stays listed.
                string file = RecordingJournal.RepairCopy(takes[index].File, owner.SessionMediaFolder);
                // Recovered is filled before RemoveAt because it still reads takes[index].
                Recovered.Add((takes[index].File, file)); takes.RemoveAt(index); list.Items.RemoveAt(index); list.SelectedIndex = takes.Count > 0 ? 0 : -1; repair.IsEnabled = takes.Count > 0; status.Text = "Recovered " + Path.GetFileName(file) + ". Add it to the session, or repair another.";
            }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        var add = new Button { Content = "Add recovered takes to the session" };
        // The dialog closes with true only after at least one repair, so the caller never gets an
        // empty Recovered list.
        add.Click += (_, _) => { if (Recovered.Count > 0) DialogResult = true; else status.Text = "Repair a take first."; };
        actions.Children.Add(repair); actions.Children.Add(add); actions.Children.Add(StudioDialog.Button("Close", false, result: false));
        root.Children.Add(actions);
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }
}
