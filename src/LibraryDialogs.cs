/*
 * Provides a drag-to-select waveform control, a sound-design dialog and a JSON index of sound
 * files. The dialog edits a deep copy of a pattern's synth or sampler settings, exposed as
 * Pattern. To preview a note it renders a one-note pattern to a WAV file on a worker thread and
 * plays that file through the dialog's own AudioEngine, which is disposed when the window closes.
 * The library methods share one lock. Remember and Scan read, change and save the index while
 * holding it, and Save writes a temporary file before moving it over the index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
namespace Valvalin;
public sealed class SampleWave:FrameworkElement
{
 /// <summary>
 /// Start and End use the same time units as Duration; Selection receives them already ordered
 /// after a drag.
 /// </summary>
 public double Duration{get;set;} public double Start{get;set;} public double End{get;set;} public event Action<double,double>? Selection;
 /// <summary>
 /// Holds the press position, converted to time, while a drag is in progress; null means no drag is
 /// active.
 /// </summary>
 public float[] Peaks{get;set;}=Array.Empty<float>(); double? at;
 public SampleWave(){Height=115;Margin=new Thickness(0,12,0,8);Cursor=Cursors.Cross;ClipToBounds=true;}
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);double w=ActualWidth,h=ActualHeight;
  dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(15,27,43)),new Pen(Brushes.DarkSlateGray,1),new Rect(0,0,w,h),7,7);
  // Each fraction is clamped to 0..1 before scaling by width: Duration 10, Start 2, End 5 and
  // width 400 give x 80 and width 120.
  if(Duration>0) dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(45,100,236,220)),null,new Rect(Math.Clamp(Start/Duration,0,1)*w,0,Math.Clamp((End-Start)/Duration,0,1)*w,h));
  // Peaks are spread evenly so the first sits at x 0 and the last at the full width; Max(1, …)
  // keeps a single peak from dividing by zero. Each line is centred vertically with half-height
  // Peaks[i]·0.44·h, so a peak of 1 spans 88% of the height.
  for(int i=0;i<Peaks.Length;i++){double x=i/(double)Math.Max(1,Peaks.Length-1)*w,a=Peaks[i]*(h*.44);dc.DrawLine(new Pen(Brushes.Turquoise,1),new Point(x,h/2-a),new Point(x,h/2+a));}}
 /// <summary>
 /// Only a left press with a known duration starts a drag; capturing the mouse lets the release
 /// arrive even outside the control.
 /// </summary>
 protected override void OnMouseDown(MouseButtonEventArgs e){base.OnMouseDown(e);if(e.ChangedButton!=MouseButton.Left||Duration<=0)return;at=Math.Clamp(e.GetPosition(this).X/ActualWidth,0,1)*Duration;CaptureMouse();}
 /// <summary>
 /// Sorting the endpoints lets drags run right to left: Duration 10 and width 500, pressed at x 300
 /// (time 6) and released at x 100 (time 2), give Start 2 and End 6. Spans under 0.005 count as a
 /// click and keep the previous selection.
 /// </summary>
 protected override void OnMouseUp(MouseButtonEventArgs e){base.OnMouseUp(e);if(at==null)return;double b=Math.Clamp(e.GetPosition(this).X/Math.Max(1,ActualWidth),0,1)*Duration,a=Math.Min(at.Value,b),z=Math.Max(at.Value,b);at=null;ReleaseMouseCapture();if(z-a>=.005){Start=a;End=z;Selection?.Invoke(a,z);InvalidateVisual();}}
}
public sealed class SoundDesignWindow:Window
{
 /// <summary>
 /// windowClosed is checked after the awaited render so a closed window does not start playback.
 /// samplePanel is set only in sampler mode.
 /// </summary>
 bool windowClosed; readonly MainWindow studio; readonly AudioEngine audio=new();public MidiPattern Pattern{get;}readonly StackPanel body=new();readonly TextBlock status=SoundDesignControls.Label("Edit the sound, preview a note, then keep your settings.",12);SampleVoicePanel? samplePanel;
 /// <summary>
 /// The JSON round trip gives the dialog its own copy, so the source pattern is not changed while
 /// editing.
 /// </summary>
 public SoundDesignWindow(MainWindow owner,MidiPattern source){studio=owner;Pattern=System.Text.Json.JsonSerializer.Deserialize<MidiPattern>(System.Text.Json.JsonSerializer.Serialize(source))!;
  // Every instrument other than the sampler is switched to the synth, and the synth settings
  // object is created if it is missing.
  if(Pattern.Instrument!="VALVALIN Sampler"){Pattern.Instrument="VALVALIN Synth";Pattern.Synth??=new();}if(owner.IsLoaded)Owner=owner;
  // Merging the owner's resources lets the owner's styles apply inside this window.
  Resources.MergedDictionaries.Add(owner.Resources);
  Title=Pattern.Instrument=="VALVALIN Sampler"?"SAMPLE ATELIER / ORIGINAL INSTRUMENTS":"PRISM SYNTH / ORIGINAL INSTRUMENTS";Width=950;Height=650;MinWidth=800;MinHeight=600;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var root=new DockPanel{Margin=new Thickness(24)};var top=new StackPanel{};top.Children.Add(SoundDesignControls.Label(Pattern.Instrument=="VALVALIN Sampler"?"VALVALIN / SAMPLE ATELIER":"VALVALIN / PRISM SYNTH",28));top.Children.Add(SoundDesignControls.Label("1  Choose a preset or load your sample.  2  Hear a note below.  3  Keep this sound, then add notes in the piano roll.",12));DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
  // Each button previews one fixed MIDI note number; the note is copied into a local variable so
  // each handler keeps its own value.
  var bottom=new StackPanel{};bottom.Children.Add(status);var notes=new WrapPanel();foreach(int n in new[]{48,50,52,53,55,57,59,60,62,64,67,72}){int note=n;var b=new Button{Content=MusicAnalysis.NoteName(note),Padding=new Thickness(9,8,9,8)};
    // Panel values are read into Pattern and validated first, so the preview uses current edits. A
    // second deep copy is reduced to a single note at beat 0, one beat long, in two beats. It is
    // rendered at 120 BPM to a uniquely named WAV in the session media folder, off the UI thread.
    // Any failure only updates the status line.
    b.Click+=async(_,_)=>{try{samplePanel?.Read();Pattern.Validate();var file=Path.Combine(studio.SessionMediaFolder,"Sound-note-"+Guid.NewGuid().ToString("N")+".wav");var p=System.Text.Json.JsonSerializer.Deserialize<MidiPattern>(System.Text.Json.JsonSerializer.Serialize(Pattern))!;p.Beats=2;p.Notes=[new(){Beat=0,Length=1,Note=note,Velocity=100}];await Task.Run(()=>MidiStudio.Render(p,120,file));if(windowClosed)return;var track=new AudioTrack{File=file};AudioFiles.Inspect(track);await audio.PlayAsync(new Session{Tracks=[track]},0,-1);status.Text="Playing your actual instrument · "+MusicAnalysis.NoteName(note);}catch(Exception ex){status.Text=ex.Message;}};
    notes.Children.Add(b);}
  // Keep requires a loaded file in sampler mode. Setting DialogResult to true closes a window
  // opened with ShowDialog, and the caller then reads Pattern. Closing marks the window closed and
  // disposes the audio engine.
  bottom.Children.Add(notes);var controls=new WrapPanel();var stop=new Button{Content="■ Stop"};stop.Click+=(_,_)=>audio.StopPlayback();controls.Children.Add(stop);var keep=new Button{Content="Keep this sound"};keep.Click+=(_,_)=>{try{samplePanel?.Read();Pattern.Validate();if(Pattern.Instrument=="VALVALIN Sampler"&&Pattern.Sampler.File=="")throw new InvalidOperationException("Load your audio sample first.");DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}};controls.Children.Add(keep);bottom.Children.Add(controls);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Build();StudioChrome.Apply(this,root,owner.CinematicMotionMode);Closed+=(_,_)=>{windowClosed=true;audio.Dispose();};
 }
 /// <summary>
 /// Any edit stops playback so an outdated preview does not keep sounding.
 /// </summary>
 void Changed(){audio.StopPlayback();status.Text="Sound settings changed. Preview a note when ready.";}
 /// <summary>
 /// Rebuilds all editing controls from the current Pattern. Presets replace the Synth object, so
 /// controls bound to the old object must be recreated. The sampler branch returns early with only
 /// its panel.
 /// </summary>
 void Build(){body.Children.Clear();samplePanel=null;if(Pattern.Instrument=="VALVALIN Sampler"){Pattern.Sampler??=new();samplePanel=new(studio,this,Pattern.Sampler,Changed);body.Children.Add(samplePanel);return;}Pattern.Synth??=new();var synth=Pattern.Synth;
  // Any name not matched by the switch falls to the default, which is the first preset's settings.
  var presets=new WrapPanel();foreach(string name in new[]{"Neon lead","Velvet pad","Deep sub","Glass pluck"}){var b=new Button{Content=name};b.Click+=(_,_)=>{var p=Pattern;p.Synth=name switch{"Velvet pad"=>new(){OscillatorA="Triangle",OscillatorB="Sine",Blend=.6,DetuneCents=14,Sub=0,CutoffHz=3200,Envelope=new(){Attack=.35,Decay=.8,Sustain=.7,Release=1.2}},"Deep sub"=>new(){OscillatorA="Sine",OscillatorB="Sine",Blend=0,DetuneCents=0,Sub=.3,CutoffHz=900,Envelope=new(){Attack=.01,Decay=.3,Sustain=.85,Release=.1}},"Glass pluck"=>new(){OscillatorA="Sine",OscillatorB="Triangle",Blend=.2,DetuneCents=3,CutoffHz=7000,Envelope=new(){Attack=.002,Decay=.3,Sustain=.05,Release=.35}},_=>new(){OscillatorA="Saw",OscillatorB="Square",Blend=.25,DetuneCents=9,CutoffHz=10000,Envelope=new(){Attack=.005,Decay=.15,Sustain=.6,Release=.2}}};Changed();Build();};presets.Children.Add(b);}body.Children.Add(presets);
  // The loop variable second is captured per iteration, so each combo box writes to its own
  // oscillator.
  var osc=new WrapPanel{Margin=new Thickness(0,18,0,14)};foreach(bool second in new[]{false,true}){osc.Children.Add(SoundDesignControls.Label(second?"Oscillator B  ":"Oscillator A  ",12));var choice=new ComboBox{Width=155,Margin=new Thickness(0,0,18,0)};foreach(string s in SynthVoice.Shapes)choice.Items.Add(s);choice.SelectedItem=second?synth.OscillatorB:synth.OscillatorA;choice.SelectionChanged+=(_,_)=>{if(second)synth.OscillatorB=choice.SelectedItem!.ToString()!;else synth.OscillatorA=choice.SelectedItem!.ToString()!;Changed();};osc.Children.Add(choice);}
  // Brightness is added straight to body so it stays visible; the sound panel gathers the
  // remaining controls for the advanced section.
  var sound=new StackPanel();sound.Children.Add(osc);SoundDesignControls.Slider(body,synth,nameof(synth.CutoffHz),"Brightness",40,18000,Changed,"Hz");
  var advanced=new UniformGrid{Columns=2};SoundDesignControls.Slider(advanced,synth,nameof(synth.Blend),"Oscillator blend",0,1,Changed,"");SoundDesignControls.Slider(advanced,synth,nameof(synth.DetuneCents),"Oscillator B detune",-50,50,Changed,"cents");SoundDesignControls.Slider(advanced,synth,nameof(synth.Sub),"Sub oscillator",0,1,Changed,"");SoundDesignControls.Slider(advanced,synth,nameof(synth.Noise),"Noise texture",0,.5,Changed,"");SoundDesignControls.Slider(advanced,synth,nameof(synth.Resonance),"Filter Q",.2,4,Changed,"");sound.Children.Add(advanced);SoundDesignControls.Envelope(sound,synth.Envelope,Changed);body.Children.Add(SoundDesignControls.Advanced(sound,"Advanced · oscillators, texture & envelope"));
 }
}
/// <summary>
/// One entry in the library index; Remember refreshes UsedUtc each time a file is used.
/// </summary>
public sealed class LibrarySound
{
    public string File { get; set; } = ""; public string Name { get; set; } = ""; public string Category { get; set; } = "Audio"; public bool Favorite { get; set; } public DateTime UsedUtc { get; set; }
}
public static class SoundLibrary
{
    public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixbenex", "VALVALIN", "Library");
    /// <summary>
    /// gate is shared by all index operations. C# lock is reentrant, so Remember and Scan can call
    /// Read and Save while holding it.
    /// </summary>
    static string Index => Path.Combine(Folder, "sounds.json"); static readonly object gate = new();
    /// <summary>
    /// The extension check ignores case, so ".WAV" is accepted.
    /// </summary>
    public static bool Supported(string file) => new[] { ".wav", ".mp3", ".m4a", ".flac", ".aif", ".aiff" }.Contains(Path.GetExtension(file).ToLowerInvariant());
    public static List<LibrarySound> Read()
    {
        lock (gate)
        {
            try
            {
                // Entries are kept only if they name a fully qualified, non-UNC path with a
                // supported extension, capped at 20,000; a missing or malformed index yields an
                // empty list, while one that exists and cannot be read throws, so no caller saves
                // an empty list over it.
                return (JsonSerializer.Deserialize<List<LibrarySound>>(File.ReadAllText(Index)) ?? []).Where(x => Path.IsPathFullyQualified(x.File) && !x.File.StartsWith("\\\\") && Supported(x.File)).Take(20_000).ToList();
            }
            catch (Exception e) when (e is not IOException || !File.Exists(Index)) { return []; }
        }
    }
    /// <summary>
    /// Writing to a temporary file and then replacing the index means a failed write does not
    /// truncate the existing index. At most 20,000 entries are stored.
    /// </summary>
    public static void Save(List<LibrarySound> values)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Index + ".tmp", JsonSerializer.Serialize(values.Take(20_000)));
            File.Move(Index + ".tmp", Index, true);
        }
    }
    /// <summary>
    /// Relative paths, UNC paths and unsupported extensions are ignored. A match is found by path
    /// ignoring case; an existing entry keeps its name and category and only gets a new UsedUtc.
    /// </summary>
    public static void Remember(string file, string? name = null, string category = "Audio")
    {
        if (!Supported(file) || !Path.IsPathFullyQualified(file) || file.StartsWith("\\\\"))
            return;
        lock (gate)
        {
            var list = Read(); var item = list.FirstOrDefault(s => s.File.Equals(file, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                item = new LibrarySound { File = file, Name = name ?? Path.GetFileNameWithoutExtension(file), Category = category };
                list.Add(item);
            }
            item.UsedUtc = DateTime.UtcNow;
            Save(list);
        }
    }
    public static void Scan(string root, string category = "My sounds")
    {
        // Resolving to a full path first lets relative input pass the UNC check and produce fully
        // qualified entries. A folder that does not exist is skipped silently.
        root = Path.GetFullPath(root);
        if (root.StartsWith("\\\\"))
            throw new IOException("Choose a local sound folder.");
        if (!Directory.Exists(root))
            return;
        lock (gate)
        {
            var list = Read(); var known = list.Select(s => s.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Reparse points and inaccessible entries are skipped and recursion stops at depth 6,
            // which bounds the walk.
            foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint, MaxRecursionDepth = 6 }))
            {
                // The cap counts existing entries, so an index already holding 20,000 gains
                // nothing.
                if (list.Count >= 20_000) break;
                // HashSet.Add returns false for a path already known (ignoring case), so
                // rescanning a folder adds no duplicates.
                if (Supported(file) && known.Add(file)) list.Add(new LibrarySound { File = file, Name = Path.GetFileNameWithoutExtension(file), Category = category });
            }
            Save(list);
        }
    }
    /// <summary>
    /// Renders a short phrase for each name whose WAV is missing, so repeated calls only fill gaps.
    /// </summary>
    public static void SeedOriginals()
    {
        var folder = Path.Combine(Folder, "Originals");
        Directory.CreateDirectory(folder);
        foreach (var name in new[] { "Glass Keys", "Aurora Pad", "Sub Bass", "Pulse Lead", "VALVALIN Drums" })
        {
            var file = Path.Combine(folder, name + ".wav");
            if (File.Exists(file))
                continue;
            var pattern = new MidiPattern { Instrument = name, Beats = 8 };
            if (name == "VALVALIN Drums")
            {
                // Eight beats with note 36 on every beat, note 38 added on odd beats, and note 42
                // half a beat after each beat.
                for (int i = 0; i < 8; i++)
                {
                    pattern.Notes.Add(new MidiNote { Beat = i, Length = .2, Note = 36, Velocity = 100 });
                    if (i % 2 == 1)
                        pattern.Notes.Add(new MidiNote { Beat = i, Length = .2, Note = 38, Velocity = 90 });
                    pattern.Notes.Add(new MidiNote { Beat = i + .5, Length = .1, Note = 42, Velocity = 70 });
                }
            }
            else
                foreach (var (b, n) in new[] { (0, 48), (2, 51), (4, 55), (6, 58) })
                    pattern.Notes.Add(new MidiNote { Beat = b, Length = 1.5, Note = n, Velocity = 90 });
            // Rendering to a temporary name and moving without overwrite keeps a half-written file
            // from counting as present on the next call. The result is then registered in the
            // library.
            var temp = file + ".tmp.wav"; MidiStudio.Render(pattern, 120, temp); File.Move(temp, file, false); Remember(file, name + " / original phrase", "VALVALIN originals");
        }
    }
}
