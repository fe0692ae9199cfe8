/*
 * Measures and exports a session from a window of preset buttons, advanced format controls and
 * action buttons. The presets and controls all write into one shared ExportOptions instance, which
 * the action buttons pass to StudioExport on a background task. The ProductionVisual shows the
 * loudness target and the measured loudness history. Only one action runs at a time: each click
 * creates the busy flag and the token source in work, the Cancel button and the Closing handler
 * use them, and both are cleared when the action ends. Progress reported from the worker thread
 * reaches the bar through the dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvalin;

public sealed class MasterStudioWindow : Window
{
    readonly ProductionVisual field = new();
    readonly Slider targetSlider = new() { Minimum=-30, Maximum=-8, Value=-14 };
    readonly Session session;
    readonly TextBlock status = new() { Foreground=Brushes.LightCyan, TextWrapping=TextWrapping.Wrap };
    readonly ExportOptions options = new();
    readonly ComboBox rate = new(), bits = new();
    readonly List<Button> actions = new();
    /// <summary>
    /// Created for each action click and disposed in its finally block, so it is null when idle;
    /// that is why Cancel and Closing use the null-conditional call.
    /// </summary>
    CancellationTokenSource? work;
    readonly ProgressBar progress = new() { Minimum=0, Maximum=1, Height=6, Foreground=Brushes.Turquoise };
    /// <summary>
    /// True while an action runs; it blocks new clicks and turns a close request into a
    /// cancellation.
    /// </summary>
    bool busy;
    public MasterStudioWindow(MainWindow owner, Session source)
    {
        // Every render and analysis below uses the instance returned by ProjectStore.Clone, never
        // source itself.
        session = ProjectStore.Clone(source);
        // WPF throws if Owner is set to a window that has not been shown yet, so ownership is only
        // taken once owner is loaded.
        if (owner.IsLoaded) Owner = owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        Title = "PRISM / MASTER & DELIVERY"; Width=960; Height=650; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin=new Thickness(28) };
        panel.Children.Add(SoundDesignControls.Label("VALVALIN / MASTER & DELIVERY", 29));
        panel.Children.Add(SoundDesignControls.Label("1  Choose a delivery preset.  2  Export your finished song. The default is 48 kHz / 24-bit WAV with peak protection. Advanced holds technical settings and stems. Save your project separately so you can edit it later.", 13));
        panel.Children.Add(field);
        var assistant = new StackPanel();
        var expertExports = new WrapPanel(); var presets = new WrapPanel();
        // The -14 preset starts highlighted, matching the slider's initial value and the ready
        // text.
        foreach (var target in new double[]{ -23,-16,-14,-10 })
        {
            var preset = new Button
            {
                Background=new SolidColorBrush(target==-14?Color.FromRgb(34,107,104):Color.FromRgb(37,43,58)),
                Content=target==-14?"Music / streaming":target==-16?"Voice / podcast":target==-23?"Broadcast":"Louder / dense"
            };
            // Recolours every preset so only the clicked one is highlighted, then sets the slider;
            // the slider's ValueChanged handler is what pushes the new target into options and the
            // visual.
            preset.Click += (_,_)=> { foreach (Button b in presets.Children) b.Background=new SolidColorBrush(ReferenceEquals(b,preset) ? Color.FromRgb(34,107,104):Color.FromRgb(37,43,58)); targetSlider.Value=target; status.Text=$"Target {target:0} LUFS. The achieved loudness may be lower to respect the peak ceiling."; };
            presets.Children.Add(preset);
        }
        panel.Children.Add(presets);
        var targetLabel = SoundDesignControls.Label("Loudness target · -14 LUFS");
        // Attached after the Value=-14 initializer, so options.TargetLufs is only written once a
        // preset or the user changes the slider.
        targetSlider.ValueChanged += (_,_)=> { options.TargetLufs=targetSlider.Value; field.SetTarget(targetSlider.Value); targetLabel.Text=$"Loudness target · {targetSlider.Value:0.0} LUFS"; };
        assistant.Children.Add(targetLabel); assistant.Children.Add(targetSlider);
        SoundDesignControls.Slider(assistant,options,nameof(options.CeilingDb),"Reconstructed peak ceiling",-6,-.1,()=>{},"dBTP estimate");
        var formats = new WrapPanel();
        foreach (int nativeRate in new[]{44100,48000,96000}) rate.Items.Add(nativeRate);
        // SelectedItem is set before the handler is attached, so the initial 48000 does not write
        // options.Rate, which keeps its own value until a pick is made; the cast works because the
        // items are boxed ints.
        rate.SelectedItem=48000; rate.SelectionChanged+=(_,_)=>options.Rate=(int)rate.SelectedItem;
        foreach (int nativeBits in new[]{16,24,32}) bits.Items.Add(nativeBits);
        bits.SelectedItem=24; bits.SelectionChanged+=(_,_)=>options.Bits=(int)bits.SelectedItem;
        formats.Children.Add(SoundDesignControls.Label("Sample rate"));formats.Children.Add(rate);
        formats.Children.Add(SoundDesignControls.Label("Bit depth · 32 = float"));formats.Children.Add(bits);
        assistant.Children.Add(formats);
        // The checkbox starts checked, but options.Dither is only written when it is clicked.
        var dither=new CheckBox { Content="TPDF dither when writing 16/24-bit PCM", IsChecked=true };
        dither.Click+=(_,_)=>options.Dither=dither.IsChecked==true;
        assistant.Children.Add(dither);
        assistant.Children.Add(expertExports);
        panel.Children.Add(SoundDesignControls.Advanced(assistant,"Advanced · loudness, format & dither"));
        panel.Children.Add(progress);
        panel.Children.Add(status);
        var buttons = new WrapPanel();
        // work is read when the action runs, after the click wrapper has created the token source.
        Button(buttons,"Analyze current mix",()=>AnalyzeCurrentAsync(work!.Token));
        Button(buttons,"Export finished song",async () => {
            var picker = new Microsoft.Win32.SaveFileDialog { Filter="WAV audio|*.wav", FileName=session.Name+" master.wav" };
            if (picker.ShowDialog(this)!=true) return;
            // Master lives on the shared options object, so each export button sets it explicitly;
            // the unmastered export sets it back to false.
            options.Master=true;
            status.Text="Rendering and measuring the actual session mix…";
            // Rendering runs on the thread pool, each progress value is marshalled to the UI
            // thread, and the token lets Cancel stop it.
            var result = await Task.Run(()=> StudioExport.Render(session,picker.FileName,options,value=>Dispatcher.InvokeAsync(()=>progress.Value=value),work!.Token));
            status.Text=$"Exported {result.Rate} Hz / {result.Bits}-bit · {result.After.IntegratedLufs:0.0} LUFS · reconstructed peak {result.After.TruePeakDb:0.00} dBTP. Loudness is measured on the 48 kHz processing signal; resampling/dither can cause small differences.";
            // Reached only after a successful render; cancellations and errors are caught by the
            // click wrapper and shown in status.
            new ExportArrivalWindow(owner,picker.FileName,this).ShowDialog();
        });
        Button(buttons,"Export unmastered mix",async () => {
            var picker = new Microsoft.Win32.SaveFileDialog { Filter="WAV audio|*.wav", FileName=session.Name+" mix.wav" };
            if (picker.ShowDialog(this)!=true) return;
            options.Master=false;
            var result = await Task.Run(()=> StudioExport.Render(session,picker.FileName,options,value=>Dispatcher.InvokeAsync(()=>progress.Value=value),work!.Token));
            status.Text=$"Unmastered mix exported · {result.Rate} Hz / {result.Bits}-bit. Integer PCM clips samples outside ±1; use float for over-range mixes.";
        },true);
        Button(buttons,"Export lane stems",async () => {
            var picker = new Microsoft.Win32.OpenFolderDialog { Title="Choose a folder for lane stems" };
            if (picker.ShowDialog(this)!=true) return;
            status.Text="Exporting equal-length lane stems with clip effects; bus/master effects are excluded.";
            var files = await Task.Run(()=>StudioExport.Stems(session,picker.FolderName,options,value=>Dispatcher.InvokeAsync(()=>progress.Value=value),work!.Token));
            status.Text=$"Exported {files.Count} lane stems. Shared buses/master are excluded; existing files receive new names.";
        },true);
        var cancel=new Button { Content="Cancel export" };
        // Not added to actions, so it stays enabled while work runs; when nothing is running, work
        // is null and the click does nothing.
        cancel.Click+=(_,_)=>work?.Cancel();
        buttons.Children.Add(cancel); status.Text="Ready · Music / streaming · 48 kHz / 24-bit WAV. Export finished song when you are ready.";
        panel.Children.Add(buttons);
        var scroller = new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        StudioChrome.Apply(this, scroller, owner.CinematicMotionMode);
        // While busy, the first close request is vetoed and cancels the work instead; the window
        // closes only on a later attempt after busy is cleared.
        Closing += (_,e)=> { if (busy) { e.Cancel=true; work?.Cancel(); status.Text="Cancelling export safely…"; } };

        // Wraps each action in the single-run guard, so a click is ignored while another action is
        // busy; advanced buttons go into expertExports inside the Advanced section.
        void Button(WrapPanel target,string label,Func<Task> action,bool advanced=false)
        {
            var button = new Button { Content=label };
            button.Click += async (_,_) => {
                if (busy) return;
                busy=true; work=new CancellationTokenSource();
                // Disables every action button, including the one just clicked.
                foreach (var other in actions) other.IsEnabled=false;
                try { await action(); }
                catch (OperationCanceledException) { status.Text="Export cancelled; source audio is unchanged."; }
                catch (Exception exception) { status.Text=exception.Message; }
                finally { busy=false; work.Dispose(); work=null; foreach (var other in actions) other.IsEnabled=true; }
            };
            actions.Add(button);
            (advanced ? expertExports : target).Children.Add(button);
        }
    }
    /// <summary>
    /// The default token makes this analysis uncancellable, and it bypasses the busy guard used by
    /// the buttons.
    /// </summary>
    public Task PrepareVisualPreviewAsync() => AnalyzeCurrentAsync(default);
    async Task AnalyzeCurrentAsync(CancellationToken cancellation)
    {
        status.Text = "Measuring the actual session mix without audio devices…";
        var analysis = await Task.Run(() => StudioExport.AnalyzeDetailed(session,value => Dispatcher.InvokeAsync(() => progress.Value=value),cancellation));
        var report = analysis.Report;
        // Draws the measured history against the target held in options.
        field.Loudness(analysis.History,options.TargetLufs);
        status.Text = $"Current mix · {report.IntegratedLufs:0.0} LUFS integrated · {report.MaxMomentaryLufs:0.0} momentary max · {report.MaxShortTermLufs:0.0} short-term max · sample peak {report.SamplePeakDb:0.00} dBFS · reconstructed peak {report.TruePeakDb:0.00} dBTP.";
    }
}
