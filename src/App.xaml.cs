/*
 * Chooses the start-up mode from the first command-line argument. Worker and verification modes
 * run without a visible studio and then shut down. Preview modes lay out a window off screen and
 * save it as a PNG at the second argument. With no recognised mode, the studio window opens
 * normally. Every special mode ends with Shutdown, using exit code 1 on failure. The live stream
 * worker check must stay first because it runs before the destination is resolved and outside the
 * error-file handler that covers every later branch.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace Valvalin;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The override has to be async void, so nothing awaits it. The catch below is the only place
    /// that handles failures from the awaited branches.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A missing second argument throws here and lands in the bare catch. That gives exit code
        // 1 without writing an error file, so the parent process only sees the exit code.
        if (e.Args.FirstOrDefault() == "--vst-stream-worker")
        {
            try
            {
                LivePluginWorker.Run(e.Args[1]);
                Shutdown();
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // The second argument is resolved once against the current directory and reused as the
        // output path, so "--preview out\shot.png" writes to the absolute path of that file. With
        // fewer than two arguments it stays null.
        string? destination = e.Args.Length > 1 ? Path.GetFullPath(e.Args[1]) : null;
        try
        {
            // Each verify or preview check also requires a destination. If the destination is
            // missing, the flag matches nothing and start-up falls through to the normal studio,
            // except for "--verify", which throws.
            if (e.Args.FirstOrDefault() == "--verify-next-studio" && destination is not null)
            {
                // Models are included unless a fourth argument is exactly "--without-models".
                // Three arguments, or a different fourth one, both give true.
                await NextStudioVerification.RunAsync(destination, e.Args[2], e.Args.Length < 4 || e.Args[3] != "--without-models");
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--preview-tool" && destination is not null)
            {
                await GuidedStudioPreview.RenderAsync(destination, e.Args[2]);
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-beat-portal" && destination is not null)
            {
                // The optional third argument is passed as null when it is absent.
                await BeatPortalVerification.RunAsync(destination, e.Args.Length > 2 ? e.Args[2] : null);
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--preview-beat-portal" && destination is not null)
            {
                // The main window is only an owner for the portal and is never shown. The portal's
                // callback completes at once, so the capture triggers no work.
                var host = new MainWindow();
                var portal = new BeatPortalWindow(host, (_, _) => Task.CompletedTask);
                var element = (FrameworkElement)portal.Content;
                // The window is never shown, so no layout pass would run. Measuring and arranging
                // by hand gives the element its 880×660 size; without it the bitmap would be
                // blank. At 96 DPI, device-independent units equal pixels.
                element.Measure(new Size(880, 660));
                element.Arrange(new Rect(0, 0, 880, 660));
                element.UpdateLayout();
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(880, 660, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(element);
                var frame = new System.Windows.Media.Imaging.PngBitmapEncoder();
                frame.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                // The destination's folder is created first so that File.Create does not fail on a
                // missing directory.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using (var stream = File.Create(destination)) frame.Save(stream);
                // The portal is closed before its host, and both are closed before shutdown.
                portal.Close();
                host.ClosePreview();
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-production09" && destination is not null)
            {
                await Production09Verification.RunAsync(destination, Path.GetFullPath(e.Args[2]));
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-update-flow" && destination is not null)
            {
                await UpdateVerification.RunAsync(destination);
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-reliability" && destination is not null)
            {
                await ReliabilityVerification.RunAsync(destination);
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-vst" && destination is not null)
            {
                await VstVerification.RunAsync(destination, Path.GetFullPath(e.Args[2]));
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--vst-editor")
            {
                // Argument 1 is the JSON request file and argument 2 is the reply file. On success
                // the reply holds the serialised Reply. On failure it holds a plain-text message
                // and the exit code is 1, so the caller must check the exit code before parsing.
                var host = new MainWindow();
                try
                {
                    var request = JsonSerializer.Deserialize<PluginJob>(File.ReadAllText(e.Args[1]))
                        ?? throw new InvalidDataException("Invalid plugin editor request.");
                    var editor = new NativePluginEditorWindow(host, request);
                    // ShowDialog blocks until the editor closes, so Reply is read only after the
                    // user has finished.
                    editor.ShowDialog();
                    File.WriteAllText(e.Args[2], JsonSerializer.Serialize(editor.Reply));
                    host.ClosePreview();
                    Shutdown();
                }
                catch (Exception exception)
                {
                    File.WriteAllText(e.Args[2], "Plugin editor failed: " + exception.Message);
                    host.ClosePreview();
                    Shutdown(1);
                }
                return;
            }
            if (e.Args.FirstOrDefault() == "--vst-worker")
            {
                try
                {
                    // A request that deserialises to null is turned into an exception. Both that
                    // case and any worker failure write a message into the output file at argument
                    // 2 and exit with code 1.
                    VstPlugins.RunWorker(JsonSerializer.Deserialize<PluginJob>(File.ReadAllText(e.Args[1])) ??
                        throw new InvalidDataException("Invalid plugin request."), e.Args[2]);
                    Shutdown();
                }
                catch (Exception exception)
                {
                    File.WriteAllText(e.Args[2], "Plugin processing failed: " + exception.Message);
                    Shutdown(1);
                }
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-cinema" && destination is not null)
            {
                CinematicVerification.Run(destination);
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify-update-signature")
            {
                // Argument 1 is passed unchanged, together with the trimmed text of the file at
                // argument 2. The serialised result goes to argument 3. This mode does not use the
                // resolved destination.
                var result = SoftwareUpdates.VerifyRelease(
                    e.Args[1], File.ReadAllText(e.Args[2]).Trim());
                File.WriteAllText(e.Args[3], JsonSerializer.Serialize(result));
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--verify")
            {
                // Unlike the other verify modes, a missing directory is an error here. It ends up
                // in the temp-folder error file.
                if (destination is null) throw new ArgumentException("Supply a verification output directory.");
                // The synchronous verification runs on a pool thread so the dispatcher stays free.
                // The await then resumes on the UI thread for Shutdown.
                await Task.Run(() => Verification.Run(destination));
                Shutdown();
                return;
            }
            // The main window is created and registered here but not yet shown. The preview
            // branches below render its content while it stays hidden.
            MainWindow window = new();
            MainWindow = window;
            if ((e.Args.FirstOrDefault() is "--preview-nexus" or "--preview-master" or
                 "--preview-producer" or "--preview-vault" or "--preview-chain") &&
                destination is not null)
            {
                // Session data is prepared before any editor is built. The producer preview takes
                // the first track's Id, so an empty track list throws and ends in the error file.
                await window.PrepareProductionVisualAsync();
                var session = window.ProductionVisualSession;
                // "--preview-vault" reaches the default arm, which is a recovery window with no
                // entries.
                Window editor = e.Args[0] switch
                {
                    "--preview-nexus" => new MixDeskWindow(window, session),
                    "--preview-master" => new MasterStudioWindow(window, session),
                    "--preview-producer" => new ProducerWindow(window, session, session.Tracks[0].Id,
                        window.SessionMediaFolder, _ => Task.CompletedTask),
                    "--preview-chain" => new LiveChainWindow(window,
                        new LivePluginSettings { Slots = [new LivePluginSlot { Module = StandalonePlugins.OriginalRack }] }),
                    _ => new RecordingRecoveryWindow(window, [])
                };
                // The master studio needs its own asynchronous preparation before it can be
                // captured.
                if (editor is MasterStudioWindow masterPreview)
                    await masterPreview.PrepareVisualPreviewAsync();
                var element = (FrameworkElement)editor.Content;
                // All five editor previews share this 1100×880 canvas.
                double previewWidth = 1100;
                double previewHeight = 880;
                element.Measure(new Size(previewWidth, previewHeight));
                element.Arrange(new Rect(0, 0, previewWidth, previewHeight));
                element.UpdateLayout();
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)previewWidth, (int)previewHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(element);
                var frame = new System.Windows.Media.Imaging.PngBitmapEncoder();
                frame.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using (var stream = File.Create(destination)) frame.Save(stream);
                editor.Close();
                window.ClosePreview();
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() is "--preview-rack" or "--preview-beat" && destination is not null)
            {
                Window rack;
                if (e.Args[0] == "--preview-beat")
                    rack = new BeatStudioWindow(window);
                else
                {
                    // The rack preview loads the audio file from argument 3 into a single-track
                    // session with the "Wide hook" preset. The file is inspected before the window
                    // is built from it.
                    var vocal = new AudioTrack { File = Path.GetFullPath(e.Args[2]), Effects = NativeRack.Preset("Wide hook"), Name = "Original vocal" };
                    AudioFiles.Inspect(vocal);
                    rack = new NativeRackWindow(window, new Session { Tracks = [vocal] }, vocal);
                }
                var element = (FrameworkElement)rack.Content;
                element.Measure(new Size(1100, 820)); element.Arrange(new Rect(0, 0, 1100, 820));
                element.UpdateLayout();
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(1100, 820, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(element);
                var frame = new System.Windows.Media.Imaging.PngBitmapEncoder();
                frame.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using (var stream = File.Create(destination)) frame.Save(stream);
                rack.Close(); window.ClosePreview(); Shutdown(); return;
            }
            if (e.Args.FirstOrDefault() == "--preview-pitch" && destination is not null)
            {
                // The window comes from the audio file at argument 3 and is captured at 1180×880.
                var pitch = await window.CreatePitchVisualPreviewAsync(Path.GetFullPath(e.Args[2]));
                var element = (FrameworkElement)pitch.Content;
                element.Measure(new Size(1180, 880));
                element.Arrange(new Rect(0, 0, 1180, 880));
                element.UpdateLayout();
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(1180, 880, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(element);
                var frame = new System.Windows.Media.Imaging.PngBitmapEncoder();
                frame.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using (var stream = File.Create(destination)) frame.Save(stream);
                pitch.Close();
                window.ClosePreview();
                Shutdown();
                return;
            }
            // The remaining modes need a visible window, so it is shown before they run.
            window.Show();
            if (e.Args.FirstOrDefault() == "--resume-after-update")
            {
                try
                {
                    // A failed restore does not stop start-up. The user gets a notice and the
                    // studio keeps running.
                    await window.RestoreAfterUpdateAsync(e.Args[1]);
                }
                catch (Exception)
                {
                    StudioDialog.Notice(window,
                        "The update is installed. Automatic session restore could not finish; your previous session is retained under Session → Recovery.",
                        "VALVALIN");
                }
            }
            if (e.Args.FirstOrDefault() == "--verify-safe-close" && destination is not null)
            {
                // Continuations run asynchronously so the await below does not resume inside the
                // Closed handler itself.
                var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                window.Closed += (_, _) => closed.TrySetResult();
                window.Close();
                // If the window has not closed within 4 seconds, this throws and the error file is
                // written instead of the result.
                if (await Task.WhenAny(closed.Task, Task.Delay(4000)) != closed.Task)
                    throw new InvalidOperationException("Studio did not finish safe close");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The result is a fixed JSON literal, written only after the close has been
                // confirmed.
                File.WriteAllText(destination, "{\"safeCloseVerified\":true,\"recordingStarted\":false,\"installerExecuted\":false}");
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--preview-opening" && destination is not null)
            {
                // The opening value defaults to 2.4 when there is no third argument. It is parsed
                // with the invariant culture, so "2.4" means the same on any locale.
                window.ShowOpening(e.Args.Length > 2
                    ? double.Parse(e.Args[2], System.Globalization.CultureInfo.InvariantCulture)
                    : 2.4);
                window.UpdateLayout();
                var target = (FrameworkElement)window.Content;
                // Unlike the fixed-size previews, the bitmap takes the shown window's actual
                // content size.
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)target.ActualWidth, (int)target.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(target);
                var frame = new System.Windows.Media.Imaging.PngBitmapEncoder();
                frame.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using (var stream = File.Create(destination)) frame.Save(stream);
                window.ClosePreview();
                Shutdown();
                return;
            }
            if (e.Args.FirstOrDefault() == "--preview" && destination is not null)
            {
                await window.CreateDemoAsync();
                // Awaiting an empty ApplicationIdle dispatch lets the layout and render work
                // queued while the demo was built finish before the capture.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                window.UpdateLayout();
                var element = (FrameworkElement)window.Content;
                // Rounding up keeps fractional sizes from being cut off; for example, a width of
                // 1280.4 becomes 1281 pixels.
                var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth), (int)Math.Ceiling(element.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rendered.Render(element);
                var frame = new System.Windows.Media.Imaging.PngBitmapEncoder();
                frame.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var stream = File.Create(destination);
                frame.Save(stream);
                window.ClosePreview(); Shutdown(); return;
            }
            // In normal use, closing the studio window ends the application.
            window.Closed += (_, _) => Shutdown();
        }
        catch (Exception exception)
        {
            // With no destination, the error goes to the temp folder. A destination with an
            // extension gets ".error.txt" appended, so "shot.png" becomes "shot.png.error.txt". A
            // destination without an extension is treated as a folder and receives "error.txt".
            string file = destination is null
                ? Path.Combine(Path.GetTempPath(), "valvalin-startup-error.txt")
                : Path.HasExtension(destination) ? destination + ".error.txt" : Path.Combine(destination, "error.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, exception.ToString());
            Shutdown(1);
        }
    }
}
