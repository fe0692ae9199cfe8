/*
 * Defines a timed cue record, a timeline marker with range checks, and a WPF dialog that edits the
 * marker list taken from ProjectStore.Clone(session). The dialog's list box is kept aligned by
 * index with Markers. Selecting a row loads its name and time into two text boxes. Update replaces
 * that entry with a validated marker that keeps the same Id, and Remove deletes it. Both rebuild
 * the list through Refresh. Keep validates every marker and then closes with DialogResult true.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

// Timed producer cue. Seconds are timeline seconds, the same axis used by markers.
public sealed record ProducerCue(double Seconds, string Message);

// Simple chapter/marker editor. Markers are timeline-second bookmarks; a
// session can have many. Numeric entry keeps this dependency-free while still
// making timestamps exact and editable.
public sealed class SessionMarker
{
    /// <summary>
    /// Defaults to 32 hex digits with no dashes, which is the exact "N" form that Validate
    /// requires.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Marker";
    public double Seconds { get; set; }

    public void Validate()
    {
        // Rejects an Id not in "N" form, NaN or infinite seconds, seconds below 0 or above 86,400
        // (24 hours), a null name, or a name over 200 characters. An empty name passes, and 90,000
        // seconds throws.
        if (!Guid.TryParseExact(Id, "N", out _) || !double.IsFinite(Seconds) || Seconds < 0 || Seconds > 86_400 ||
            Name == null || Name.Length > 200)
            throw new InvalidDataException("Invalid timeline marker.");
    }
}

public sealed class MarkersWindow : Window
{
    /// <summary>
    /// Index i here is row i of the list box, so any change to this list must be followed by
    /// Refresh.
    /// </summary>
    public List<SessionMarker> Markers { get; }
    private readonly ListBox list = new() { Height = 280, Background = new SolidColorBrush(Color.FromRgb(12, 22, 37)), Foreground = Brushes.LightCyan };

    public MarkersWindow(MainWindow owner, Session session)
    {
        Markers = ProjectStore.Clone(session).Markers;
        // WPF refuses an Owner window that has not been shown yet, so ownership is set only once
        // the owner is loaded.
        if (owner.IsLoaded) Owner = owner;
        // Match the main window's theme and control styles.
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "CHAPTERS / TIMELINE MARKERS";
        Width = 740; Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(SoundDesignControls.Label("VALVALIN / CHAPTERS", 28));
        root.Children.Add(SoundDesignControls.Label("1  Press M in the studio to mark a song section.  2  Select a marker here to name it or adjust its time.  3  Keep marker changes. Try names such as Verse, Chorus or Retake.", 12));
        root.Children.Add(list);
        var name = new TextBox();
        var time = new TextBox();
        root.Children.Add(SoundDesignControls.Label("Marker name", 12));
        root.Children.Add(name);
        root.Children.Add(SoundDesignControls.Label("Timeline seconds", 12));
        root.Children.Add(time);
        var error = new TextBlock { Foreground = Brushes.LightPink };
        root.Children.Add(error);

        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedIndex >= 0)
            {
                var m = Markers[list.SelectedIndex];
                name.Text = m.Name;
                // Uses invariant culture with three decimals so the text round-trips through the
                // invariant double.Parse in Update.
                time.Text = m.Seconds.ToString("0.000", CultureInfo.InvariantCulture);
            }
        };
        var row = new WrapPanel();
        var update = new Button { Content = "Update selected marker" };
        update.Click += (_, _) =>
        {
            try
            {
                if (list.SelectedIndex < 0) return;
                var old = Markers[list.SelectedIndex];
                // The Id is carried over from the old entry. A parse failure or a Validate failure
                // is caught below and its message shown in the error text.
                var marker = new SessionMarker { Id = old.Id, Name = name.Text, Seconds = double.Parse(time.Text, CultureInfo.InvariantCulture) };
                marker.Validate();
                // The old entry is swapped only after Validate succeeds, so a bad edit never
                // enters Markers.
                Markers[list.SelectedIndex] = marker;
                Refresh();
            }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        row.Children.Add(update);
        var remove = new Button { Content = "Remove selected marker" };
        remove.Click += (_, _) => { if (list.SelectedIndex >= 0) { Markers.RemoveAt(list.SelectedIndex); Refresh(); } };
        row.Children.Add(remove);
        var save = new Button { Content = "Keep marker changes" };
        // If any marker fails Validate, the exception stops the handler before DialogResult is
        // set, so the dialog stays open.
        save.Click += (_, _) => { foreach (var m in Markers) m.Validate(); DialogResult = true; };
        row.Children.Add(save);
        root.Children.Add(row);
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
        Refresh();
    }

    private void Refresh()
    {
        // The index is saved first because Items.Clear drops the selection.
        int selected = list.SelectedIndex;
        list.Items.Clear();
        foreach (var m in Markers) list.Items.Add($"{m.Seconds:0.000}s / {m.Name}");
        // Keeps the selection near the same row. If three markers have row 2 selected and row 2 is
        // removed, the clamp picks row 1; an empty list gets -1.
        list.SelectedIndex = Markers.Count > 0 ? Math.Clamp(selected, 0, Markers.Count - 1) : -1;
    }

    private void Remove(object s, RoutedEventArgs e) { if (list.SelectedIndex >= 0) { Markers.RemoveAt(list.SelectedIndex); Refresh(); } }
    private void Save(object s, RoutedEventArgs e)
    {
        foreach (var m in Markers) m.Validate();
        DialogResult = true;
    }
}
