/*
 * Presents a searchable list of library sounds that the user can filter, mark as favorites,
 * preview and pass to the caller's add callback. On load it seeds and scans folders through
 * SoundLibrary on a background thread, then reads the results into the entries field, which Bind
 * filters and sorts into the list. Long actions go through Operation, which uses the busy flag to
 * run one at a time and disables the main buttons meanwhile. The Closing handler refuses to close
 * while busy is set, and the closed flag keeps Operation from re-enabling buttons after the window
 * has gone.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;

namespace Valvalin;

public sealed class SoundLibraryWindow : Window
{
    /// <summary>
    /// Plays previews; it is disposed when the window closes.
    /// </summary>
    readonly AudioEngine audio = new();
    readonly TextBox search = new() { MinHeight = 38 };
    readonly CheckBox favorites = new() { Content = "Favorites only" };
    readonly ListBox list = new() { DisplayMemberPath = "Name", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(10,21,36)), Foreground = System.Windows.Media.Brushes.LightCyan };
    readonly TextBlock status = SoundDesignControls.Label("Opening your local sound library…", 12);
    readonly Button scan = new() { Content = "Add a sound folder" };
    readonly Button hear = new() { Content = "▶ Preview sound" };
    readonly Button use = new() { Content = "Add to my song", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30,112,105)) };
    /// <summary>
    /// The full set read from SoundLibrary; the list shows only the filtered, sorted subset built
    /// by Bind.
    /// </summary>
    List<LibrarySound> entries = new();
    bool busy, closed;

    public SoundLibraryWindow(MainWindow owner, Func<string, string, Task> add)
    {
        // The owner is assigned only once it has loaded; otherwise the window opens without an
        // owner.
        if (owner.IsLoaded) Owner = owner;
        // Merges the owner's resources so resource lookups made here also find what the owner
        // defines.
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "ATLAS / YOUR SOUND LIBRARY"; Width = 980; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(28) };
        var header = new StackPanel();
        header.Children.Add(SoundDesignControls.Label("EVERY SPARK. ONE PLACE.", 30));
        header.Children.Add(SoundDesignControls.Label("Search your sounds, original VALVALIN phrases and downloaded beats. Preview before importing. Favorites stay here between sessions.", 13));
        header.Children.Add(search);
        var tools = new WrapPanel { Margin = new Thickness(0,12,0,12) };
        tools.Children.Add(favorites); tools.Children.Add(scan);
        var star = new Button { Content = "★ Favorite selected" };
        tools.Children.Add(star); header.Children.Add(tools);
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

        var footer = new StackPanel();
        footer.Children.Add(status);
        var actions = new WrapPanel();
        actions.Children.Add(hear);
        var stop = new Button { Content = "■ Stop" };
        actions.Children.Add(stop); actions.Children.Add(use);
        var open = new Button { Content = "Open sound folder" };
        actions.Children.Add(open); footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        root.Children.Add(list);

        search.TextChanged += (_,_) => Bind();
        favorites.Click += (_,_) => Bind();
        list.SelectionChanged += (_,_) => {
            // Any preview still playing stops as soon as the selection changes.
            audio.StopPlayback();
            if (list.SelectedItem is LibrarySound e) status.Text = (e.Favorite ? "★ " : "") + e.Category + " / " + e.Name + "\n" + e.File;
        };
        hear.Click += async (_,_) => await Operation(Preview);
        stop.Click += (_,_) => audio.StopPlayback();
        use.Click += async (_,_) => await Operation(async () => {
            if (list.SelectedItem is not LibrarySound e) return;
            audio.StopPlayback();
            await add(e.File, e.Name);
            SoundLibrary.Remember(e.File, e.Name, e.Category);
            // busy is cleared before Close because the Closing handler would otherwise cancel the
            // close while this operation is still marked as running.
            busy = false; Close();
        });
        // Saves the whole entries list after the toggle, then rebinds so the toggled entry moves
        // into or out of the favorites-first position.
        star.Click += (_,_) => { if (list.SelectedItem is LibrarySound e) { e.Favorite = !e.Favorite; SoundLibrary.Save(entries); Bind(); } };
        open.Click += (_,_) => { try { if (list.SelectedItem is LibrarySound e) StudioFiles.OpenFolder(Path.GetDirectoryName(e.File)!); } catch (Exception ex) { status.Text = ex.Message; } };
        scan.Click += async (_,_) => {
            var dialog = new OpenFolderDialog { Title = "Index a local sound folder" };
            // A cancelled dialog returns before Operation runs, so busy is never set and the
            // buttons stay enabled.
            if (dialog.ShowDialog(this) != true) return;
            await Operation(async () => {
                status.Text = "Indexing file names locally. Audio stays on this PC…";
                // Scanning runs off the UI thread; the list is then re-read from the store rather
                // than patched in place.
                await Task.Run(() => SoundLibrary.Scan(dialog.FolderName, "My sounds"));
                entries = SoundLibrary.Read(); Bind();
            });
        };
        Loaded += async (_,_) => await Operation(async () => {
            await Task.Run(() => {
                SoundLibrary.SeedOriginals();
                // Also scans the Beats folder under VALVALIN in the user's Music folder, filed
                // under the "Downloaded beats" category.
                SoundLibrary.Scan(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "VALVALIN", "Beats"), "Downloaded beats");
            });
            entries = SoundLibrary.Read(); Bind();
        });
        Closing += (_, e) => { if (busy) { e.Cancel = true; status.Text = "Finish the current library operation before closing."; } };
        // closed is set here so that Operation's finally block does not re-enable buttons on a
        // window that has closed.
        Closed += (_,_) => { closed = true; audio.Dispose(); };
        StudioChrome.Apply(this, root, owner.CinematicMotionMode);
    }

    void Bind()
    {
        string? selected = (list.SelectedItem as LibrarySound)?.File;
        // Keeps entries whose file still exists, that pass the favorites filter, and whose name or
        // category contains the search text ignoring case. The result is ordered favorites first,
        // then most recently used, then by name.
        list.ItemsSource = entries.Where(e => File.Exists(e.File) && (favorites.IsChecked != true || e.Favorite) && (e.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase) || e.Category.Contains(search.Text, StringComparison.OrdinalIgnoreCase))).OrderByDescending(e => e.Favorite).ThenByDescending(e => e.UsedUtc).ThenBy(e => e.Name).ToList();
        // Restores the earlier selection by matching file path, because ItemsSource now holds a
        // new list.
        list.SelectedItem = list.Items.Cast<LibrarySound>().FirstOrDefault(e => e.File == selected);
        // If the earlier selection was filtered out, the first item is selected instead.
        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
        status.Text = $"{list.Items.Count} sounds · previews play up to 20 seconds · imported audio gets its own project copy.";
    }
    async Task Operation(Func<Task> operation)
    {
        // Ignores a second call while one is still running, so clicks during an operation do
        // nothing.
        if (busy) return; busy = true;
        // The three buttons are set back to enabled only in the finally block, so they re-enable
        // after each operation, success or failure.
        scan.IsEnabled = hear.IsEnabled = use.IsEnabled = false;
        try { await operation(); }
        catch (Exception exception) { status.Text = exception.Message; }
        finally { busy = false; if (!closed) scan.IsEnabled = hear.IsEnabled = use.IsEnabled = true; }
    }
    async Task Preview()
    {
        if (list.SelectedItem is not LibrarySound entry) return;
        audio.StopPlayback();
        // Opens the file on a background thread only to read its length. The preview end is capped
        // at 20 seconds: a 95-second file gets SourceOut 20, and an 8-second file gets 8.
        var track = await Task.Run(() => { using var reader = new AudioFileReader(entry.File); return new AudioTrack { File = entry.File, Name = entry.Name, SourceOut = Math.Min(20, reader.TotalTime.TotalSeconds), FileDuration = reader.TotalTime.TotalSeconds }; });
        // The preview is played as a one-track Session built just for this purpose.
        await audio.PlayAsync(new Session { Tracks = new List<AudioTrack> { track } }, 0, -1, false);
    }
}
