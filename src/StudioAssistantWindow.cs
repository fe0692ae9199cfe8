/*
 * Edits one track of a session through previews and only hands a change back when the user keeps
 * it. The constructor stores a copy of the session in `original`, and every proposal is built on a
 * fresh clone of it in `preview`. The pitch, effects and command controls feed PreviewPitch,
 * PreviewEffects and PreviewCommand, while any setting change goes through InvalidatePitch, which
 * discards the current preview and disables Keep. Every button action runs through Run, which
 * handles one action at a time, disables the inputs while it runs and shows any exception in the
 * plan text. Analysis runs once on load and supplies the pitch curve and the tempo, key and phrase
 * data that the commands use.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace Valvalin;

public sealed class StudioAssistantWindow : Window
{
    /// <summary>
    /// Baseline for every preview and audition. Previews are built from clones of it, so a rejected
    /// preview never touches it.
    /// </summary>
    readonly Session original;
    /// <summary>
    /// Tracks are found by this Id in each clone through Selected, which uses Single. A session
    /// without exactly one matching track therefore throws.
    /// </summary>
    readonly string trackId;
    readonly string folder;
    /// <summary>
    /// Called with a clone of the kept preview, and awaited before the window closes.
    /// </summary>
    readonly Func<Session, Task> commit;
    readonly AudioEngine audition = new AudioEngine();
    /// <summary>
    /// Null means there is nothing to keep. When Run finishes, the Keep button is enabled exactly
    /// when this is non-null.
    /// </summary>
    Session? preview;
    /// <summary>
    /// Null until Analyze finishes. PreviewCommand runs Analyze first if it is still null.
    /// </summary>
    AnalysisReport? report;
    /// <summary>
    /// Set while Run executes an action. A second action started meanwhile is ignored rather than
    /// queued.
    /// </summary>
    bool working;
    /// <summary>
    /// Checked after each await, so results from background work are not written into a closed
    /// window and Run does not re-enable controls.
    /// </summary>
    bool closed;
    readonly TextBlock facts = Label("Reading the selected audio…", 12);
    readonly TextBlock plan = Label("Choose a supported operation. Changes are previewed before they reach the project.", 12);
    /// <summary>
    /// The 50 ms interval matches the 0.05 s step passed to the backdrops' Advance in the tick
    /// handler.
    /// </summary>
    readonly DispatcherTimer visualTimer = new(){Interval=TimeSpan.FromMilliseconds(50)};
    readonly CinematicBackdrop atmosphere = new();
    readonly TextBlock pitchActivity = Label("ORIGINAL ENGINE  /  LOCAL AUDIO", 11);
    readonly CinematicBackdrop captionArtwork=new();
    /// <summary>
    /// Clip-relative timing regions. Each new one is validated together with the existing list
    /// before it is added.
    /// </summary>
    readonly List<TimingRegion> timingEdits=new();
    readonly TextBox command = new(){Text="Analyze this track",Padding=new Thickness(10),Background=Ink("#111826"),Foreground=Brushes.White,BorderBrush=Ink("#39465A")};
    readonly ComboBox root=new(){Width=80,MinWidth=80};
    readonly ComboBox scale=new(){Width=110,MinWidth=100};
    readonly Slider strength=new(){Minimum=0,Maximum=1,Value=.8,Width=220};
    readonly Slider retune=new(){Minimum=0,Maximum=150,Value=70,Width=220};
    readonly Dictionary<string, Button> soundPresets=new();
    /// <summary>
    /// Effect sliders keyed by their exact caption from the second SliderControl overload. The
    /// presets and PreviewEffects look them up by the same strings, so a caption must be renamed
    /// everywhere at once.
    /// </summary>
    readonly Dictionary<string,Slider>controls=new();readonly PitchPlot pitchPlot=new();
    readonly Slider humanize=new(){Minimum=0,Maximum=1,Value=.8};
    readonly Slider glide=new(){Minimum=0,Maximum=1,Value=.8};
    readonly Slider formants=new(){Minimum=-6,Maximum=6,Value=0};
    readonly CheckBox vibrato=new(){Content="Keep natural vibrato",IsChecked=true};
    readonly TextBox noteStart=new(){Text="0",Width=85};
    readonly TextBox noteEnd=new(){Width=85};
    readonly ComboBox targetNote=new(){Width=110,MinWidth=100};
    /// <summary>
    /// Manual pitch targets in clip-relative seconds, capped at 256 by both the Add button and
    /// graphical note edits.
    /// </summary>
    readonly List<NoteTarget>noteTargets=new();
    readonly TextBlock noteList=Label("No manual targets yet.",11);
    readonly Button apply;
    /// <summary>
    /// Every ActionButton registers itself here, so Run can disable all of them while an action is
    /// running.
    /// </summary>
    readonly List<Button>tasks=new();
    AudioTrack Selected(Session s)=>s.Tracks.Single(t=>t.Id==trackId);
    static SolidColorBrush Ink(string s) => (SolidColorBrush)new BrushConverter().ConvertFromString(s)!;
    static TextBlock Label(string s, double size=14) => new(){Text=s,FontSize=size,Foreground=Ink("#BCC8DD"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};

    /// <summary>
    /// Runs analysis and a Hard Tune render directly rather than through Run. Controls stay enabled
    /// and any exception reaches the caller instead of the plan text.
    /// </summary>
    public async Task PrepareVisualPreviewAsync(){visualTimer.Stop();atmosphere.SetMotionMode(1);captionArtwork.SetMotionMode(1);await Analyze();SetPitchPreset("Hard Tune");await PreviewPitch();}
    public StudioAssistantWindow(MainWindow owner, Session session, AudioTrack track, string workingFolder, Func<Session, Task> accept, bool assistance=true)
    {
        // WPF rejects an Owner that has not been shown yet, so ownership is only set once the main
        // window has loaded.
        if(owner.IsLoaded)Owner=owner;
        Resources.MergedDictionaries.Add(owner.Resources);
        // From here on, previews and auditions work from this stored copy rather than the passed
        // session.
        original = ProjectStore.Clone(session); trackId = track.Id; folder = workingFolder; commit = accept;
        Title="VALVALIN / SHAPE YOUR VOICE";Width=1180;Height=880;MinWidth=780;MinHeight=650;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Ink("#0C111B");
        Foreground=Brushes.White;FontFamily=new FontFamily("Segoe UI");
        // Rows from top to bottom: header (85), body (fills the rest), plan text (80), playback
        // and keep buttons (70).
        var layout = new Grid{Margin=new Thickness(25)};
        layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(85)});
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(80)});
        layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(70)});
        // The backdrop and the layout share one cell, so the animated scene draws behind all
        // content.
        var backdrop=new Grid();
        atmosphere.SetScene("VOICE");captionArtwork.SetScene("VOICE");
        backdrop.Children.Add(atmosphere);backdrop.Children.Add(layout);
        atmosphere.SetMotionMode(owner.CinematicMotionMode);captionArtwork.SetMotionMode(owner.CinematicMotionMode);
        var header = new StackPanel();
        header.Children.Add(Label("SHAPE YOUR VOICE",25)); header.Children.Add(Label($"Working on: {track.Name} · Your original recording stays safe.",12)); layout.Children.Add(header);
        var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition()); Grid.SetRow(body,1); layout.Children.Add(body);
        var left = new StackPanel{Margin=new Thickness(0,0,22,0)};
        // This panel is not placed in the body. It ends up inside the "Clip details" expander on
        // the pitch tab.
        left.Children.Add(Label("SESSION AWARENESS",11));left.Children.Add(Label($"{session.Tracks.Count} tracks · {session.Duration:0.0}s\nInput device: {owner.SelectedInputName}\nSelected clip: {track.Duration:0.0}s\nOriginal media is preserved.",12));left.Children.Add(facts);
        var tabs=new TabControl{Background=Ink("#101826"),Foreground=Brushes.White,BorderBrush=Ink("#29374E")};
        Grid.SetColumn(tabs,0);
        body.Children.Add(tabs);
        var assistantPanel=new StackPanel{Margin=new Thickness(18)};
        assistantPanel.Children.Add(Label("Supported session operations",21));
        assistantPanel.Children.Add(Label("Type a supported request or choose an operation. Every edit targets the selected track and stays reversible.",12));
        assistantPanel.Children.Add(command);assistantPanel.Children.Add(ActionButton("Preview command",()=>PreviewCommand(command.Text)));
        // Each pair is a button caption and the phrase it sends to PreviewCommand, which picks a
        // branch by keyword. For example, "analyze tempo key" matches the "analy" test.
        foreach (var action in new[] {("Detect BPM & key","analyze tempo key"),("Suggest vocal cleanup","clean up vocal"),("Split phrases / remove silence","cut silence"),("Make a double","make a double"),("Move vocal 20 ms earlier","move vocal earlier"),("Show clipping locations","show clipping"),("Restore original audio","restore original")}) assistantPanel.Children.Add(ActionButton(action.Item1,()=>PreviewCommand(action.Item2)));
        assistantPanel.Children.Add(Label("Cleanup uses a high-pass filter, compression, a gentle gate between phrases and de-essing. It cannot repair an already clipped recording or remove all noise under a vocal.",11));
        // Created here but added after the other two tabs, so it becomes the third tab.
        var assistantTab=new TabItem{Header="More tools",Content=new ScrollViewer{Content=assistantPanel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}};

        var pitch = new StackPanel{Margin=new Thickness(18)};
        pitch.Children.Add(Label("Pitch correction",24));
        pitch.Children.Add(Label("For a voice recording on its own. Start with Natural, choose your song’s key if you know it, then create a preview. Listen before keeping the change.",13));
        pitch.Children.Add(Label("1 / CHOOSE YOUR SOUND",11));
        var presets=new WrapPanel();
        foreach (var name in new[] {"Natural","Tight","Hard Tune"}) {
            // SetPitchPreset ends in InvalidatePitch, which writes its own plan text. The
            // assignment after it replaces that message with the preset's one.
            var b=ActionButton($"{name}\n{(name=="Natural"?"Gentle correction":name=="Tight"?"A more polished vocal":"Bold, robotic tuning")}",()=>{SetPitchPreset(name);plan.Text=$"{name} selected. Create a preview, then compare it with your original.";return Task.CompletedTask;});
            // Natural starts highlighted because the slider and checkbox defaults in the field
            // initialisers equal its values in SetPitchPreset.
            soundPresets[name]=b;b.Background=Ink(name=="Natural"?"#226B68":"#252B3A");b.MinWidth=175;b.Padding=new Thickness(16);presets.Children.Add(b);
        }
        pitch.Children.Add(presets);pitch.Children.Add(Label("2 / SONG KEY",11));
        // The root index is the position in MusicAnalysis.Notes. Scale indices 0, 1 and 2 are
        // Chromatic, Major and Minor, which the key-copying code relies on.
        foreach (var n in MusicAnalysis.Notes) root.Items.Add(n);root.SelectedIndex=0;
        foreach (var s in new[]{"Chromatic","Major","Minor"}) scale.Items.Add(s);scale.SelectedIndex=0;
        var keyRow=new WrapPanel{Margin=new Thickness(0,10,0,10)};keyRow.Children.Add(root);keyRow.Children.Add(scale);
        keyRow.Children.Add(ActionButton("Use session key",()=>{
            // The session key is read as "<note> <scale>". Split always yields at least one
            // element, so parts[0] exists. For example, "A minor" selects A and scale index 2.
            var parts=original.Key.Split(' ');var n=Array.IndexOf(MusicAnalysis.Notes,parts[0]);
            if(n<0||parts.Length<2){plan.Text="Analyze the beat or choose a key/scale manually first.";return Task.CompletedTask;}
            // Any second word not starting with "major" (case-insensitive) selects Minor.
            root.SelectedIndex=n;scale.SelectedIndex=parts[1].StartsWith("major",StringComparison.OrdinalIgnoreCase)?1:2;return Task.CompletedTask;}));
        pitch.Children.Add(keyRow);pitch.Children.Add(Label("Not sure? Leave Chromatic for now. Use session key copies a known key from your project.",11));
        var slidersGrid=new Grid();
        slidersGrid.ColumnDefinitions.Add(new ColumnDefinition{});
        slidersGrid.ColumnDefinitions.Add(new ColumnDefinition{});
        var leftSliders=new StackPanel{Margin=new Thickness(0,0,12,0)};
        var rightSliders=new StackPanel{};
        // The P0 format shows the 0–1 value as a whole percentage, e.g. 0.8 as 80 %.
        SliderControl(leftSliders,"Correction strength",strength,"P0");
        slidersGrid.Children.Add(leftSliders);
        Grid.SetColumn(rightSliders,1);
        slidersGrid.Children.Add(rightSliders);
        pitch.Children.Add(slidersGrid);
        pitch.Children.Add(Label("3 / HEAR IT BEFORE YOU KEEP IT",11));
        var previewButton=ActionButton("Create pitch preview",PreviewPitch);previewButton.Background=Ink("#226B68");
        pitch.Children.Add(previewButton);
        var centrePanel=new StackPanel{Margin=new Thickness(8)};SliderControl(centrePanel,"Retune smoothing (ms)",retune,"0");centrePanel.Children.Add(pitchActivity);centrePanel.Children.Add(pitchPlot);
        centrePanel.Children.Add(Label("Drag notes to retune. Shift-drag moves timing; Ctrl-drag stretches. Cyan is original; violet is the preview. Use these controls when you want to edit individual notes.",11));
        SliderControl(centrePanel,"Humanize held notes",humanize,"P0");
        SliderControl(centrePanel,"Protect intentional slides",glide,"P0");
        centrePanel.Children.Add(vibrato);
        // Positive values get an explicit sign, e.g. 2 → "+2.0" and -1.5 → "-1.5"; zero shows as
        // "0".
        SliderControl(centrePanel,"Formant shift (semitones)",formants,"+0.0;-0.0;0");
        centrePanel.Children.Add(Label("Formant control reshapes the spectral envelope separately from the target note. Audition extremes for artefacts.",11));
        centrePanel.Children.Add(Label("INDIVIDUAL NOTE TARGETS",12));
        centrePanel.Children.Add(Label("Targets follow Strength and Retune settings. Use 100% strength to land fully on a selected note.",11));
        // By default the end field spans the whole clip, written with a dot decimal so the
        // invariant parse below accepts it.
        noteEnd.Text=track.Duration.ToString("0.000",CultureInfo.InvariantCulture);targetNote.Width=110;targetNote.MinWidth=100;
        // The list covers MIDI 36–96, so list index = MIDI − 36. Index 33 selects MIDI 69, concert
        // A in the MIDI standard.
        for(int n=36;n<=96;n++)targetNote.Items.Add(MusicAnalysis.NoteName(n));targetNote.SelectedIndex=69-36;
        var targetRow=new WrapPanel();targetRow.Children.Add(Label("Start s ",11));targetRow.Children.Add(noteStart);targetRow.Children.Add(Label(" End s ",11));targetRow.Children.Add(noteEnd);targetRow.Children.Add(targetNote);
        centrePanel.Children.Add(targetRow);
        // A parse failure or a failed range check throws, and Run turns it into "Could not
        // complete" text. For example, start 1.2 with end 1.0 is rejected because end must exceed
        // start.
        centrePanel.Children.Add(ActionButton("Add note target",()=>{double s=double.Parse(noteStart.Text,CultureInfo.InvariantCulture),e=double.Parse(noteEnd.Text,CultureInfo.InvariantCulture);
            if(!double.IsFinite(s)||!double.IsFinite(e)||s<0||e<=s||e>track.Duration||targetNote.SelectedIndex<0)throw new InvalidOperationException("Select a valid time range inside the clip.");
            if(noteTargets.Count>=256)throw new InvalidOperationException("Maximum 256 note targets per render.");
            // The plot gets its own copy of the list, and only the last 8 targets are listed as
            // text.
            noteTargets.Add(new NoteTarget(s,e,targetNote.SelectedIndex+36));pitchPlot.Targets=noteTargets.ToList();pitchPlot.InvalidateVisual();noteList.Text=string.Join("\n",noteTargets.TakeLast(8).Select(t=>$"{t.Start:0.00}–{t.End:0.00}s → {MusicAnalysis.NoteName(t.Midi)}"));InvalidatePitch();return Task.CompletedTask;}));
        centrePanel.Children.Add(ActionButton("Clear note targets",()=>{noteTargets.Clear();pitchPlot.Targets=new();pitchPlot.InvalidateVisual();noteList.Text="No manual targets yet.";InvalidatePitch();return Task.CompletedTask;}));
        centrePanel.Children.Add(noteList);
        pitch.Children.Add(new Expander{Header="Advanced · note editing, timing & voice character",Content=centrePanel,Foreground=Ink("#B6A4E5"),IsExpanded=false,Margin=new Thickness(0,8,0,10)});
        pitchPlot.Duration=track.Duration;
        // Dragging a region on the plot only fills the start and end fields; nothing is added
        // until "Add note target".
        pitchPlot.RegionSelected+=(a,b)=>{noteStart.Text=a.ToString("0.000",CultureInfo.InvariantCulture);noteEnd.Text=b.ToString("0.000",CultureInfo.InvariantCulture);};
        // Graphical note edits skip the time-range checks of the Add button but keep the
        // 256-target cap.
        pitchPlot.NoteEdited+=target=>{if(noteTargets.Count>=256){plan.Text="Maximum 256 note targets.";return;}noteTargets.Add(target);pitchPlot.Targets=noteTargets.ToList();noteList.Text=$"{noteTargets.Count} graphical note targets. Last: {target.Start:0.00}–{target.End:0.00}s → {MusicAnalysis.NoteName(target.Midi)}";InvalidatePitch();};
        // Validate sees the list with the new edit appended. If it throws, the edit is not stored
        // and its message goes to the plan text.
        pitchPlot.TimingEdited+=edit=>{try{VocalTiming.Validate(timingEdits.Append(edit).ToList(),track.Duration);timingEdits.Add(edit);InvalidatePitch();plan.Text="Timing edit added. Render a preview to hear the actual change.";}catch(Exception ex){plan.Text=ex.Message;}};
        centrePanel.Children.Add(ActionButton("Clear graphical timing edits",()=>{timingEdits.Clear();InvalidatePitch();return Task.CompletedTask;}));
        // With no saved settings, the key is taken from the session only when the scale word is
        // exactly lowercase "major" or "minor".
        if(track.PitchProcessing==null){
            string[] parts=original.Key.Split(' '); int rootIndex=Array.IndexOf(MusicAnalysis.Notes,parts[0]); bool majorOrMinor=parts.Length>1&&(parts[1]=="major"||parts[1]=="minor");
            if(rootIndex>=0&&majorOrMinor){this.root.SelectedIndex=rootIndex;this.scale.SelectedIndex=parts[1]=="major"?1:2;}
        }
        var saved=track.PitchProcessing;
        // These assignments raise the change handlers, but InvalidatePitch returns at once because
        // the window is not loaded yet.
        if(saved!=null){this.root.SelectedIndex=saved.Root;this.scale.SelectedItem=saved.Scale;this.strength.Value=saved.Strength;this.retune.Value=saved.RetuneMs;this.humanize.Value=saved.Humanize;this.glide.Value=saved.GlideProtection;this.formants.Value=saved.FormantSemitones;this.vibrato.IsChecked=saved.PreserveVibrato;
            // Saved times are shifted by SourceIn and clamped to the clip, and empty results are
            // dropped. With SourceIn 2, a target at 1.5–3.0 becomes 0–1.0.
            foreach(var target in saved.Targets??[]){double s=Math.Max(0,target.Start-track.SourceIn),e=Math.Min(track.Duration,target.End-track.SourceIn);if(e>s)noteTargets.Add(target with{Start=s,End=e});}
            // An edit is kept only if both its source and destination ranges lie inside
            // SourceIn–SourceOut, and it is then shifted to clip-relative time.
            foreach(var edit in saved.TimingEdits??[])if(edit.Start>=track.SourceIn&&edit.End<=track.SourceOut&&edit.DestinationStart>=track.SourceIn&&edit.DestinationEnd<=track.SourceOut)timingEdits.Add(new TimingRegion(edit.Start-track.SourceIn,edit.End-track.SourceIn,edit.DestinationStart-track.SourceIn,edit.DestinationEnd-track.SourceIn));
            pitchPlot.Targets=noteTargets.ToList();noteList.Text=$"{noteTargets.Count} saved note targets"; }
        var details=new Expander{Header="Clip details & measured analysis",Content=left,Foreground=Ink("#B6A4E5"),Margin=new Thickness(0,12,0,0)};
        pitch.Children.Add(details);
        // Key, scale and vibrato changes also discard the current preview, just like slider moves.
        root.SelectionChanged+=(_,_)=>InvalidatePitch(); scale.SelectionChanged+=(_,_)=>InvalidatePitch(); vibrato.Click+=(_,_)=>InvalidatePitch();
        tabs.Items.Add(new TabItem{Header="Pitch correction",Content=new ScrollViewer{Content=pitch,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        var effects = new StackPanel{Margin=new Thickness(18)};
        effects.Children.Add(Label("Give your vocal a starting sound",23));
        effects.Children.Add(Label("Start with a clean vocal or a little space. Create a preview, compare it with Original below, then keep it if you like it.",13));
        var airPresets=new WrapPanel();effects.Children.Add(airPresets);
        var fine=new StackPanel{Margin=new Thickness(10)};
        SliderControl(fine,"High-pass Hz",0,300,80);SliderControl(fine,"Presence dB",-6,6,0);
        SliderControl(fine,"Compression threshold dB",-40,0,-18);SliderControl(fine,"Compression ratio",1,8,3);
        SliderControl(fine,"Gate threshold dB",-80,-30,-60);SliderControl(fine,"De-ess",0,1,.3);
        SliderControl(fine,"Delay mix",0,.5,0);SliderControl(fine,"Delay ms",20,1000,250);
        SliderControl(fine,"Reverb mix",0,.5,0);
        foreach(var name in new[]{"Clean & clear","Warm & spacious"}){
            var button=ActionButton(name,()=>{controls["High-pass Hz"].Value=80;controls["Presence dB"].Value=1;controls["Compression threshold dB"].Value=-18;controls["Compression ratio"].Value=3;controls["Gate threshold dB"].Value=-60;controls["De-ess"].Value=.3;controls["Delay mix"].Value=name=="Warm & spacious"?.12:0;controls["Delay ms"].Value=250;controls["Reverb mix"].Value=name=="Warm & spacious"?.12:0;plan.Text=$"{name} selected. Create a vocal effects preview to hear it.";return Task.CompletedTask;});
            airPresets.Children.Add(button);}
        effects.Children.Add(ActionButton("Create vocal effects preview",PreviewEffects));
        effects.Children.Add(new Expander{Header="Advanced · individual effect controls",Content=fine,Foreground=Ink("#B6A4E5"),Margin=new Thickness(0,20,0,8)});
        // Bypass preview: a clone with the selected track's effects disabled, with no rendering.
        fine.Children.Add(ActionButton("Preview dry / bypass effects",()=>{preview=ProjectStore.Clone(original);Selected(preview).Effects.Enabled=false;Ready("Bypass the selected track’s effects. Original media is unchanged.");return Task.CompletedTask;}));
        tabs.Items.Add(new TabItem{Header="Vocal effects",Content=new ScrollViewer{Content=effects,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        tabs.Items.Add(assistantTab);

        Grid.SetRow(plan,2); plan.Margin=new Thickness(0,18,0,5); layout.Children.Add(plan);
        var actions = new WrapPanel{VerticalAlignment=VerticalAlignment.Center};
        actions.Children.Add(ActionButton("▶ Original",()=>Audition(original)));
        // Does nothing until a preview exists.
        actions.Children.Add(ActionButton("▶ Preview",()=>preview==null?Task.CompletedTask:Audition(preview)));
        actions.Children.Add(ActionButton("■ Stop",()=>{audition.StopPlayback();return Task.CompletedTask;}));
        // Runs inside Run, so if commit throws, the error appears in the plan text and the window
        // stays open.
        apply = ActionButton("Keep this sound", async()=>{if(preview==null)return;audition.StopPlayback();await commit(ProjectStore.Clone(preview));Close();});apply.Background=Ink("#6547A6");apply.IsEnabled=false;
        actions.Children.Add(apply);
        Grid.SetRow(actions,3);layout.Children.Add(actions);

        var captionBar=new Grid{Background=Ink("#080D18")};
        captionBar.Children.Add(captionArtwork);
        var title=Label("VALVALIN  /  PITCH & STUDIO TOOLS",10);title.Margin=new Thickness(16,0,0,0);
        title.VerticalAlignment=VerticalAlignment.Center;captionBar.Children.Add(title);
        var windowButtons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        // Without this, clicks on these buttons would be treated as caption drags by the 32-pixel
        // chrome caption area.
        WindowChrome.SetIsHitTestVisibleInChrome(windowButtons,true);
        foreach(var item in new[]{("—",new Action(()=>WindowState=WindowState.Minimized)),("□",new Action(()=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized)),("✕",new Action(Close))}){
            var b=new Button{Content=item.Item1,Width=42,Padding=new Thickness(0),Margin=new Thickness(0),Background=Ink("#152034")};b.Click+=(_,_)=>item.Item2();windowButtons.Children.Add(b);
        }
        captionBar.Children.Add(windowButtons);
        // Row 0 is the custom 32-pixel caption bar, which matches CaptionHeight below. Row 1 holds
        // the backdrop and layout.
        var shell=new Grid();shell.RowDefinitions.Add(new RowDefinition{Height=new GridLength(32)});shell.RowDefinitions.Add(new RowDefinition());
        shell.Children.Add(captionBar);
        Grid.SetRow(backdrop,1);
        shell.Children.Add(backdrop);
        // The system frame is removed, and WindowChrome restores resizing and dragging around the
        // custom caption bar.
        WindowStyle=WindowStyle.None;
        WindowChrome.SetWindowChrome(this,new WindowChrome{CaptionHeight=32,ResizeBorderThickness=new Thickness(6),GlassFrameThickness=new Thickness(0),UseAeroCaptionButtons=false});
        Content=shell;
        // Does nothing while the window is inactive. Playback stops after max(session durations) −
        // track position + 0.1 s. For example, durations 30 and 32 with the track at 4 s stop it
        // after 28.1 s.
        visualTimer.Tick+=(_,_)=>{if(!IsActive)return;atmosphere.Advance(.05,audition.Playing,false,audition.Playing?audition.Peak:0,0,default);captionArtwork.Advance(.05,audition.Playing,false,audition.Playing?audition.Peak:0,0,default);pitchPlot.CursorSeconds=audition.Playing?audition.PlaybackSeconds:-1;if(audition.Playing)pitchPlot.InvalidateVisual();pitchActivity.Text=audition.Playing?"▶  AUDITIONING  /  ACTUAL AUDIO PLAYHEAD":"ORIGINAL ENGINE  /  LOCAL AUDIO";if(audition.Playing&&audition.PlaybackSeconds>Math.Max(original.Duration,preview?.Duration??0)-Selected(original).Position+.1)audition.StopPlayback();};visualTimer.Start();
        Closed += (_,_)=>visualTimer.Stop();
        tabs.SelectedIndex=0;
        // Analysis runs through Run, so buttons and pitch controls stay disabled until it
        // finishes.
        Loaded += async (_, _) => await Run(Analyze);
        // Marks the window closed before disposing the audio engine, so pending awaits see the
        // flag.
        Closed += (_, _) => { closed=true;audition.Dispose(); };
    }
    Button ActionButton(string name, Func<Task> action)
    {
        var button = new Button{Content=name,Margin=new Thickness(0,8,8,0)};
        button.Click += async(_,_)=>await Run(action); tasks.Add(button); return button;
    }
    /// <summary>
    /// Wires a field slider to a live caption label. Any change discards the current pitch preview.
    /// </summary>
    void SliderControl(StackPanel parent,string caption,Slider slider,string format="0.##")
    {
        var label=Label(caption+" · "+slider.Value.ToString(format,CultureInfo.InvariantCulture),10);label.Margin=new Thickness(0,8,0,3);
        slider.HorizontalAlignment=HorizontalAlignment.Stretch;slider.Width=double.NaN;
        slider.ValueChanged+=(_,_)=>
        {
            label.Text=caption+" · "+slider.Value.ToString(format,CultureInfo.InvariantCulture);
            InvalidatePitch();
        };
        parent.Children.Add(label);parent.Children.Add(slider);
    }
    /// <summary>
    /// Creates an effect slider and registers it under its caption. Dictionary.Add throws on a
    /// duplicate caption. Moving it also discards any existing preview.
    /// </summary>
    void SliderControl(StackPanel parent,string label,double min,double max,double value)
    {
        var text=Label(label+" · "+value.ToString("0.##",CultureInfo.InvariantCulture),11);text.Margin=new Thickness(0,8,0,0);
        var slider=new Slider{Minimum=min,Maximum=max,Value=value,Margin=new Thickness(0,5,0,5)};
        slider.ValueChanged+=(_,_)=>
        {
            text.Text=label+" · "+slider.Value.ToString("0.##",CultureInfo.InvariantCulture);
            InvalidatePitch();
        };
        controls.Add(label,slider);parent.Children.Add(text);parent.Children.Add(slider);
    }
    async Task Run(Func<Task>action)
    {
        // Stops audition before every action, so nothing keeps playing while a preview is
        // replaced.
        if(working)return;working=true;pitchPlot.IsEnabled=false;foreach(var t in tasks)t.IsEnabled=false;foreach(var control in PitchControls())control.IsEnabled=false;audition.StopPlayback();
        try{await action();}
        catch(Exception error){plan.Text="Could not complete: " + error.Message;}
        finally{working=false;if(!closed){pitchPlot.IsEnabled=true;foreach(var t in tasks)t.IsEnabled=true;foreach(var control in PitchControls())control.IsEnabled=true;apply.IsEnabled=preview!=null;}}
    }
    async Task Analyze()
    {
        // Loading and analysis run on a worker thread. The result is applied only if the window is
        // still open.
        var track=Selected(original);report=await Task.Run(()=>MusicAnalysis.Analyze(ClipAudio.Load(track,600)));
        if(closed)return;facts.Text=report.Describe();
        pitchPlot.Points=report.Pitch;
        pitchPlot.InvalidateVisual();
        plan.Text="Ready. Choose Natural, Tight or Hard Tune, then Create pitch preview. Nothing changes until you choose Keep this sound.";
    }
    /// <summary>
    /// Includes every effect slider as well as the pitch inputs.
    /// </summary>
    IEnumerable<System.Windows.Controls.Control> PitchControls()=> new System.Windows.Controls.Control[]{root,scale,strength,retune,humanize,glide,formants,vibrato,noteStart,noteEnd,targetNote}.Concat(controls.Values);
    /// <summary>
    /// The IsLoaded guard stops constructor-time value assignments from clearing state. After load,
    /// every call drops the preview, clears the violet curve and disables Keep.
    /// </summary>
    void InvalidatePitch(){if(!IsLoaded)return;preview=null;pitchPlot.AfterPoints=new();pitchPlot.InvalidateVisual();apply.IsEnabled=false;plan.Text="Settings changed. Create a new preview, listen, then keep it.";}
    void SetPitchPreset(string name)
    {
        foreach(var pair in soundPresets)pair.Value.Background=Ink(pair.Key==name?"#226B68":"#252B3A");
        // Each assignment fires its change handler. The explicit call below still invalidates when
        // no value actually changes.
        if(name=="Hard Tune"){strength.Value=1;retune.Value=0;humanize.Value=0;glide.Value=0;vibrato.IsChecked=false;}
        else if(name=="Tight"){strength.Value=.95;retune.Value=25;humanize.Value=.3;glide.Value=.25;vibrato.IsChecked=true;}
        else {strength.Value=.8;retune.Value=70;humanize.Value=.8;glide.Value=.8;vibrato.IsChecked=true;}
        InvalidatePitch();
    }
    /// <summary>
    /// Enables Keep directly. Run re-checks preview afterwards and sets the final state.
    /// </summary>
    void Ready(string description){plan.Text="PREVIEW READY · "+description+"\nCompare Original and Preview below. Choose Keep this sound when you’re happy. Undo is available in the studio.";apply.IsEnabled=true;}
    /// <summary>
    /// Plays a clone of the given session from the selected track's position in the original, so
    /// both buttons start at the same point.
    /// </summary>
    async Task Audition(Session source)=>await audition.PlayAsync(ProjectStore.Clone(source),Selected(original).Position,-1,false);

    /// <summary>
    /// The request is lowercased and its keywords are tested in a fixed order, where the first
    /// match wins. "tune the key" goes to the pitch branch, and "clean clipping" skips clipping
    /// because it contains "clean".
    /// </summary>
    async Task PreviewCommand(string text)
    {
        var request=text.Trim().ToLowerInvariant();
        if(report==null)await Analyze();if(closed)return;
        // Cleared first, so branches that only report text, such as clipping, leave Keep disabled.
        preview=null;var target=Selected(original);
        if(request.Contains("pitch")||request.Contains("tune")||request.Contains("natural")||request.Contains("aggressive")){
            SetPitchPreset(request.Contains("hard")||request.Contains("aggressive")?"Hard Tune":"Natural");
            if(request.Contains("slide"))glide.Value=1;await PreviewPitch();return;
        }
        if(request.Contains("clip")&&!request.Contains("clean")){
            var loaded=await Task.Run(()=>ClipAudio.Load(target,600));
            var found=new List<string>();int last=-loaded.Rate;
            for(int f=0;f<loaded.Frames;f++)
            {
                // Samples are interleaved, so frame f, channel c is at f*Channels+c. A frame is a
                // hit if any channel reaches magnitude 0.999.
                bool hit=false;for(int c=0;c<loaded.Channels;c++)hit|=Math.Abs(loaded.Samples[f*loaded.Channels+c])>=.999f;
                // The first hit is always recorded. After that, a hit is recorded only a tenth of a
                // second (Rate/10) or more after the last recorded one, up to 30. Times are on
                // the timeline: position + frame / rate.
                if(hit&&f-last>=loaded.Rate/10){last=f;found.Add($"{target.Position+f/(double)loaded.Rate:0.000}s");if(found.Count>=30)break;}
            }
            plan.Text=found.Count==0?"No samples at or above ±0.999 were found.":"CLIPPING LOCATIONS (first 30)\n"+string.Join(" · ",found)+"\nSource clipping cannot be undone with an effect. Lower hardware input gain for a new take.";
            return;
        }
        if(request.Contains("analy")||request.Contains("bpm")||request.Contains("tempo")||request.Contains("key")){
            // A tempo of zero or less means analysis found none, and no preview is made.
            if(report!.Bpm<=0){plan.Text="No stable tempo detected. Set BPM manually.";return;}
            preview=ProjectStore.Clone(original);preview.Bpm=report.Bpm;preview.Key=report.Key;
            Ready($"Set session tempo to {report.Bpm:0.0} BPM and estimated key to {report.Key}. Confidence: tempo {report.TempoConfidence:P0}, key {report.KeyConfidence:P0}. No audio is time-stretched or transposed.");return;
        }
        if(request.Contains("clean")||request.Contains("professional")||request.Contains("vocal chain"))
        {
            // Replaces the whole effects object, so any field not set here takes the TrackEffects
            // defaults rather than the track's earlier values.
            preview=ProjectStore.Clone(original);Selected(preview).Effects=new TrackEffects{Enabled=true,HighPassHz=80,ThresholdDb=-18,Ratio=3,GateDb=-60,DeEss=.3f,PresenceDb=1};
            Ready($"On {target.Name}: 80 Hz rumble filter, 3:1 compression above −18 dBFS, gentle −60 dBFS gate, de-essing and +1 dB presence. These are starting settings, not an artistic judgment. Existing clipping is not repaired.");return;
        }
        if(request.Contains("silence")||request.Contains("phrase")){
            var phrases=report!.Phrases;if(phrases.Count==0){plan.Text="No audible phrase detected. No edits proposed.";return;}
            // Refuses more than 80 phrases, or a result above 512 tracks in total.
            if(phrases.Count>80||original.Tracks.Count+phrases.Count>512)throw new InvalidOperationException("Too many detected phrases. Trim the selected clip first.");
            preview=ProjectStore.Clone(original);
            // The original track is removed and its phrases are inserted at the same index,
            // keeping the track order.
            int insertAt=preview.Tracks.FindIndex(t=>t.Id==trackId);preview.Tracks.RemoveAt(insertAt);
            for(int i=0;i<phrases.Count;i++){
                // Each phrase clones the original track afresh. The first keeps trackId so
                // Selected still resolves in the preview. With SourceIn 10 and Position 20, a
                // phrase at 1.5–4.0 reads source 11.5–14.0 and is placed at 21.5.
                var p=ProjectStore.Clone(original).Tracks.Single(t=>t.Id==trackId);p.Id=i==0?trackId:Guid.NewGuid().ToString("N");p.Name=target.Name+" · phrase "+(i+1);
                p.SourceIn=target.SourceIn+phrases[i].Start;p.SourceOut=target.SourceIn+phrases[i].End;p.Position=target.Position+phrases[i].Start;p.FadeSeconds=.008;
                preview.Tracks.Insert(insertAt+i,p);
            }
            Ready($"Split {target.Name} into {phrases.Count} padded phrases at their original timeline positions, with 8 ms fades. Gaps stay in time. Every source sample remains in the original file.");return;
        }
        if(request.Contains("double")){
            preview=ProjectStore.Clone(original);var copy=ProjectStore.Clone(original).Tracks.Single(t=>t.Id==trackId);
            // The copy starts 25 ms later at 0.45 of the gain, pan 0.65, and is added after all
            // other tracks.
            copy.Id=Guid.NewGuid().ToString("N");copy.Name+=" · timing double";copy.Position+=.025;copy.Gain*=.45f;copy.Pan=.65f;preview.Tracks.Add(copy);
            Ready("Add a quieter copy 25 ms later, panned right. This is a timing effect; it is not a newly performed or generated vocal.");return;
        }
        if(request.Contains("earlier")){
            // Clamped at zero, so a track at 0.01 s moves to 0, not to −0.01.
            preview=ProjectStore.Clone(original);Selected(preview).Position=Math.Max(0,target.Position-.02);Ready($"Move {target.Name} 20 ms earlier, stopping at timeline zero. Source audio stays intact.");return;
        }
        if(request.Contains("restore")||request.Contains("original")){
            // Runs only when a preserved original file is recorded and still exists on disk.
            if(string.IsNullOrEmpty(target.OriginalFile)||!File.Exists(target.OriginalFile)){plan.Text="This clip already uses its original audio, or its original reference is unavailable.";return;}
            preview=ProjectStore.Clone(original);var t=Selected(preview);t.File=t.OriginalFile;t.SourceIn=t.OriginalSourceIn;t.SourceOut=t.OriginalSourceOut;
            // Clearing the Original fields and pitch settings makes the preview a clip with no
            // tuning history.
            t.OriginalFile="";t.OriginalSourceIn=0;t.OriginalSourceOut=0;t.PitchProcessing=null;await Task.Run(()=>AudioFiles.Inspect(t));
            Ready("Restore the preserved original recording. Effects settings remain editable.");return;
        }
        plan.Text="Supported requests: analyze tempo/key, tune naturally, hard tune, keep slides, clean up vocal, cut silence, make a double, move vocal earlier, show clipping, restore original. No unsupported action was applied.";
    }

    async Task PreviewPitch()
    {
        // UI values are read here on the UI thread, and the lists are copied, so the worker thread
        // only sees an immutable snapshot.
        int root=this.root.SelectedIndex; string scale=this.scale.SelectedItem?.ToString()??"Chromatic";
        double strength=this.strength.Value,retune=this.retune.Value,humanize=this.humanize.Value,glide=this.glide.Value;
        var settings=new PitchSettings(root,scale,strength,retune,humanize,glide,vibrato.IsChecked==true,formants.Value,noteTargets.ToList(),timingEdits.ToList());
        var target=Selected(original);plan.Text="Rendering actual pitch-corrected audio…";
        // Each render writes a new uniquely named file under the working folder's Media directory.
        string path=Path.Combine(folder,"Media","Tuned-"+Guid.NewGuid().ToString("N")+".wav");
        // A clip with an original file but an empty original range cannot be mapped back to its
        // source, so rendering stops.
        if(!string.IsNullOrEmpty(target.OriginalFile)&&target.OriginalSourceOut<=target.OriginalSourceIn)throw new InvalidOperationException("Restore the original before re-tuning this older project, so its source is preserved.");
        var source=ProjectStore.Clone(original).Tracks.Single(t=>t.Id==trackId);
        // A clip that was tuned before is rendered again from its original file, not from the
        // tuned audio. With original range 5–20 and current range 2–8, the source becomes 7–13,
        // capped at 20.
        if(!string.IsNullOrEmpty(target.OriginalFile)&&target.OriginalSourceOut>target.OriginalSourceIn){source.File=target.OriginalFile;source.SourceIn=target.OriginalSourceIn+target.SourceIn;source.SourceOut=Math.Min(target.OriginalSourceOut,target.OriginalSourceIn+target.SourceOut);}
        // Correction, the WAV write and pitch tracking of the result all run on a worker thread.
        // The returned curve becomes the violet preview line.
        var points=await Task.Run(()=>{var corrected=ValvalinPitchEngine.Correct(ClipAudio.Load(source,600),settings);corrected.Write(path);return MusicAnalysis.PitchTrack(corrected.Mono(),corrected.Rate);});
        if(closed)return;
        pitchPlot.AfterPoints=points;
        pitchPlot.InvalidateVisual();
        // The preview records the render's source file and range as its original, so Restore and
        // later re-tunes can reach it. The clip then plays the new file from SourceIn/SourceOut 0.
        preview=ProjectStore.Clone(original);var t=Selected(preview);t.OriginalFile=source.File;t.OriginalSourceIn=source.SourceIn;t.OriginalSourceOut=source.SourceOut;t.PitchProcessing=settings;
        t.File=path;t.SourceIn=0;t.SourceOut=0;await Task.Run(()=>AudioFiles.Inspect(t));
        Ready($"Pitch-correct {target.Name}: {MusicAnalysis.Notes[settings.Root]} {settings.Scale}, strength {settings.Strength:P0}, smoothing {settings.RetuneMs:0} ms, formants {settings.FormantSemitones:+0.0;-0.0;0} st, vibrato {(settings.PreserveVibrato?"kept":"quantized")}, {noteTargets.Count} manual targets. Isolated monophonic vocal only; listen for artefacts. The original is retained.");
    }

    Task PreviewEffects()
    {
        // Reads a slider by its exact caption; a caption mismatch throws KeyNotFoundException.
        static float V(Dictionary<string,Slider> c,string n)=>(float)c[n].Value;
        // Changes the cloned track's existing effects object in place, so fields not set here keep
        // their values, unlike the clean-up command.
        preview=ProjectStore.Clone(original);var e=Selected(preview).Effects;
        e.Enabled=true;e.HighPassHz=V(controls,"High-pass Hz");e.PresenceDb=V(controls,"Presence dB");e.ThresholdDb=V(controls,"Compression threshold dB");
        e.Ratio=V(controls,"Compression ratio");e.GateDb=V(controls,"Gate threshold dB");e.DeEss=V(controls,"De-ess");e.DelayMix=V(controls,"Delay mix");e.DelayMs=V(controls,"Delay ms");e.ReverbMix=V(controls,"Reverb mix");
        Ready($"Apply the displayed vocal chain to {Selected(preview).Name}. Additional VALVALIN Rack settings are retained. Playback and WAV export use actual processors. Originals are unchanged.");return Task.CompletedTask;
    }
}
