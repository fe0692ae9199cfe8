/*
 * Provides WPF pieces: a pitch plot that draws original and processed pitch curves over a
 * piano-roll grid and turns mouse drags into region selections, pitch edits or timing edits raised
 * as events; a chrome helper that swaps a window's frame for a custom title bar, animated
 * backdrops and a bordered content surface; dialogs built on that chrome; and export settings with
 * range checks. PitchPlot's render pass stores the MIDI range and note boxes that the next
 * mouse-up reads, so edits depend on a prior render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
namespace Valvalin;
public sealed class PitchPlot:FrameworkElement
{public List<PitchPoint> Points{get;set;}=[];public List<PitchPoint> AfterPoints{get;set;}=[];public double Duration{get;set;}public double CursorSeconds{get;set;}=-1;public event Action<double,double>? RegionSelected;public List<NoteTarget> Targets{get;set;}=[];double? dragStart;double selectionStart,selectionEnd,lowMidi,highMidi;Point dragOrigin;NoteTarget? draggedNote;readonly List<(Rect,NoteTarget)> noteBoxes=[];
 public event Action<NoteTarget>? NoteEdited;public event Action<TimingRegion>? TimingEdited;
 public PitchPlot(){Height=235;Margin=new Thickness(0,15,0,12);Cursor=Cursors.Cross;ToolTip="Drag a time range, open Advanced, choose the target note, then Render pitch. Cyan is original; violet is the processed preview.";}
 /// <summary>
 /// Maps a pixel x to seconds, given a plot area that starts at x=40 and is ActualWidth-50 wide.
 /// With width 450, x=240 gives 200/400=0.5, so half of Duration; clicks on the key strip clamp to
 /// 0.
 /// </summary>
 double TimeAt(double x)=>Math.Clamp((x-40)/Math.Max(1,ActualWidth-50),0,1)*Math.Max(.01,Duration);
 /// <summary>
 /// Picks the last note box under the pointer, since later boxes are drawn on top; with no hit,
 /// LastOrDefault gives a default tuple whose Item2 is null, which means a plain range selection.
 /// Capturing the mouse lets the release arrive even outside the control.
 /// </summary>
 protected override void OnMouseDown(MouseButtonEventArgs e){base.OnMouseDown(e); if(e.ChangedButton!=MouseButton.Left||!IsEnabled)return; dragOrigin=e.GetPosition(this); dragStart=TimeAt(dragOrigin.X); draggedNote=noteBoxes.LastOrDefault(b=>b.Item1.Contains(dragOrigin)).Item2; CaptureMouse(); e.Handled=true;}
 /// <summary>
 /// Shift moves the note by the drag time, kept within 0..Duration: note 1.0–1.5, delta 0.3 gives
 /// 1.3–1.8. Control scales its length between half and double, never past Duration. Otherwise a
 /// vertical drag over 4 px shifts pitch by drag/plot height times the last rendered MIDI span: 41
 /// px on a 205 px plot spanning 20 semitones is +4, clamped to 24..108. Anything else is a
 /// selection, raised only if longer than 0.02 s.
 /// </summary>
 protected override void OnMouseUp(MouseButtonEventArgs e){base.OnMouseUp(e); if(!dragStart.HasValue)return; var p=e.GetPosition(this);var end=TimeAt(p.X);var delta=end-dragStart.Value;selectionStart=Math.Min(dragStart.Value,end);selectionEnd=Math.Max(dragStart.Value,end);dragStart=null;ReleaseMouseCapture(); if(draggedNote is not null){var note=draggedNote;draggedNote=null; if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)){var start=Math.Clamp(note.Start+delta,0,Math.Max(0,Duration-(note.End-note.Start)));TimingEdited?.Invoke(new(note.Start,note.End,start,start+note.End-note.Start));}
 else if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){var length=Math.Clamp(note.End-note.Start+delta,(note.End-note.Start)*.5,Math.Min((note.End-note.Start)*2,Duration-note.Start));TimingEdited?.Invoke(new(note.Start,note.End,note.Start,note.Start+length));}
 else if(Math.Abs(p.Y-dragOrigin.Y)>4){var newMidi=Math.Clamp(note.Midi+(int)Math.Round((dragOrigin.Y-p.Y)/Math.Max(1,ActualHeight-30)*(highMidi-lowMidi)),24,108);NoteEdited?.Invoke(note with{Midi=newMidi});}
 else if(selectionEnd-selectionStart>.02)RegionSelected?.Invoke(selectionStart,selectionEnd);}
 else if(selectionEnd-selectionStart>.02)RegionSelected?.Invoke(selectionStart,selectionEnd);InvalidateVisual();}
 protected override void OnRender(DrawingContext dc){base.OnRender(dc);dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(8,15,25)),new Pen(new SolidColorBrush(Color.FromRgb(42,55,75)),1),new Rect(0,0,ActualWidth,ActualHeight),5,5);var pts=Points.Concat(AfterPoints).Where(p=>p.Hertz>0).ToArray();if(pts.Length==0)return;var lo=Math.Floor(Math.Min(pts.Min(p=>p.Midi),Targets.Count>0?Targets.Min(t=>t.Midi):999))-1;var hi=Math.Ceiling(Math.Max(pts.Max(p=>p.Midi),Targets.Count>0?Targets.Max(t=>t.Midi):-999))+1; lowMidi=lo;highMidi=hi;noteBoxes.Clear(); var seconds=Duration>0?Duration:Points.Last().Seconds;double X(double t)=>40+t/Math.Max(.01,seconds)*Math.Max(1,ActualWidth-50);double Y(double midi)=>ActualHeight-15-(midi-lo)/Math.Max(1,hi-lo)*(ActualHeight-30);void Curve(List<PitchPoint>points,Brush color){PitchPoint? prev=null;foreach(var p in points){if(p.Hertz<=0){prev=null;continue;}if(prev!=null)dc.DrawLine(new(color,1.5),new(X(prev.Seconds),Y(prev.Midi)),new(X(p.Seconds),Y(p.Midi)));prev=p;}}
 if(selectionEnd>selectionStart)dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30,170,140,255)),null,new Rect(X(selectionStart),0,Math.Max(1,X(selectionEnd)-X(selectionStart)),ActualHeight));
 // Pixel height of one semitone row.
 var band=(ActualHeight-30)/Math.Max(1,hi-lo);
 for(int midi=(int)lo;midi<=hi;midi++){
   // Adding 12 before the second modulo keeps the pitch class non-negative for negative values.
   var y=Y(midi);bool black=new[]{1,3,6,8,10}.Contains((midi%12+12)%12);
   dc.DrawRectangle(new SolidColorBrush(black?Color.FromRgb(12,20,33):Color.FromRgb(19,30,44)),null,new Rect(40,Math.Max(0,y-band/2),Math.Max(0,ActualWidth-50),band));
   dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(31,47,65)),.7),new Point(40,y),new Point(ActualWidth-10,y));
   // Key labels are drawn only when the span is at most 24 semitones.
   if(hi-lo<=24){dc.DrawRoundedRectangle(black?Brushes.Black:new SolidColorBrush(Color.FromRgb(190,208,218)),null,new Rect(2,Math.Max(0,y-band/2),black?26:33,Math.Max(1,band-1)),2,2);dc.DrawText(new FormattedText(MusicAnalysis.NoteName(midi),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,black?Brushes.LightSlateGray:Brushes.Black,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(4,y-6));}
 }
 // Groups consecutive voiced points whose pitch stays within 0.65 semitones of the first point's
 // rounded pitch into one note box.
 for(int i=0;i<Points.Count;){
   if(Points[i].Hertz<=0){i++;continue;} int start=i; int midi=(int)Math.Round(Points[i].Midi);
   while(i<Points.Count&&Points[i].Hertz>0&&Math.Abs(Points[i].Midi-midi)<.65)i++;
   if(i==start)i++;
   // Each run is padded by 10 ms on both sides, clamped to 0 and Duration.
   double s0=Math.Max(0,Points[start].Seconds-.010);double s1=Math.Min(Duration,Points[i-1].Seconds+.010);
   // Runs shorter than 80 ms after padding get no box; i has already moved past them.
   if(s1-s0<.08)continue;
   var h=Math.Max(8,band*.65);var rect=new Rect(X(s0),Y(midi)-h/2,Math.Max(2,X(s1)-X(s0)),h);
   // These boxes, with their NoteTarget, are what OnMouseDown hit-tests.
   noteBoxes.Add((rect,new NoteTarget(s0,s1,midi)));
   dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(28,40,220,205)),new Pen(new SolidColorBrush(Color.FromArgb(110,60,225,215)),.7),rect,3,3);
 }
 // The playhead is drawn only for CursorSeconds within 0..Duration, so the default of -1 hides it.
 Curve(Points,Brushes.Turquoise);Curve(AfterPoints,Brushes.MediumPurple);foreach(var t in Targets)dc.DrawLine(new Pen(Brushes.Gold,2),new Point(X(t.Start),Y(t.Midi)),new Point(X(t.End),Y(t.Midi)));if(CursorSeconds>=0&&CursorSeconds<=Duration){var x=X(CursorSeconds);dc.DrawLine(new Pen(Brushes.White,1),new Point(x,0),new Point(x,ActualHeight));dc.DrawEllipse(Brushes.Turquoise,null,new Point(x,5),3,3);}
 }}

public static class StudioChrome
{
 /// <summary>
 /// The motion value is passed on to both backdrops.
 /// </summary>
 public static void Apply(Window window,FrameworkElement content,int motion=0)
 {
  window.WindowStyle=WindowStyle.None;
  window.Background=new SolidColorBrush(Color.FromRgb(9,14,25));
  window.Foreground=Brushes.White;
  // The 32-pixel caption height matches the first grid row, so dragging the custom title bar moves
  // the window.
  WindowChrome.SetWindowChrome(window,new WindowChrome(){CaptionHeight=32,ResizeBorderThickness=new Thickness(6),GlassFrameThickness=new Thickness(0),UseAeroCaptionButtons=false});

  var frame=new Grid{Background=window.Background};
  frame.RowDefinitions.Add(new(){Height=new GridLength(32)});
  frame.RowDefinitions.Add(new());
  // One backdrop spans both rows behind everything; a second one sits in the title bar.
  var field=new CinematicBackdrop{Opacity=.85};field.SetMotionMode(motion);field.SetScene(window.Title);Grid.SetRowSpan(field,2);frame.Children.Add(field);
  var chromeBar=new Grid();
  var waves=new CinematicBackdrop();waves.SetMotionMode(motion);waves.SetScene(window.Title);chromeBar.Children.Add(waves);
  chromeBar.Children.Add(new TextBlock{Text="VALVALIN  /  "+window.Title,FontSize=10,Foreground=Brushes.LightCyan,Margin=new Thickness(15,0,135,0),VerticalAlignment=VerticalAlignment.Center});
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
  // Without this the buttons sit in the caption area and clicks would go to window dragging.
  WindowChrome.SetIsHitTestVisibleInChrome(buttons,true);
  // Minimize, maximize/restore toggle, and close.
  foreach(var item in new[]{("—",new Action(()=>window.WindowState=WindowState.Minimized)),("□",new Action(()=>window.WindowState=window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized)),("✕",new Action(window.Close))})
  {var b=new Button{Content=item.Item1,Width=42,Padding=new(0),Margin=new(0)};b.Click+=(_,_)=>item.Item2();buttons.Children.Add(b);}
  chromeBar.Children.Add(buttons);frame.Children.Add(chromeBar);
  var palette=StudioIdentity.Palette(window.Title);
  // The border fades from the title's palette colour A to colour V.
  var surface=new Border{Child=content,Margin=new Thickness(9,8,9,9),CornerRadius=new CornerRadius(14),BorderThickness=new Thickness(1),BorderBrush=new LinearGradientBrush(Color.FromArgb(70,palette.A.R,palette.A.G,palette.A.B),Color.FromArgb(25,palette.V.R,palette.V.G,palette.V.B),50),Background=new SolidColorBrush(Color.FromArgb(110,6,12,23))};
  Grid.SetRow(surface,1);frame.Children.Add(surface);window.Content=frame;
  var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(80)};
  // Every 80 ms both backdrops advance by 0.08 while the window is active and not minimized; the
  // timer starts on Loaded and stops on Closed.
  timer.Tick+=(_,_)=>{if(window.IsActive&&window.WindowState!=WindowState.Minimized){waves.Advance(.08,false,false,0,0,default);field.Advance(.08,false,false,0,0,default);} };window.Loaded+=(_,_)=>timer.Start();window.Closed+=(_,_)=>timer.Stop();
 }
}

/// <summary>
/// The studio's default accent (the VALVALIN palette) and the hairline colour of panels.
/// </summary>
public static class Theme
{
 public static readonly Color Accent=Color.FromRgb(86,243,221);
 public static readonly Color Line=Color.FromRgb(42,55,75);
}

public static class StudioDialog
{
 public static bool Confirm(Window owner,string message,string title="VALVALIN")=>Show(owner,message,title,true);
 public static void Notice(Window owner,string message,string title="VALVALIN")=>Show(owner,message,title,false);
 /// <summary>
 /// A dialog button; with a result, a click closes the dialog with that DialogResult.
 /// </summary>
 public static Button Button(string label,bool isDefault,bool? result=null){var button=new Button{Content=label,IsDefault=isDefault,IsCancel=result==false};if(result is bool value)button.Click+=(s,_)=>{if(Window.GetWindow((DependencyObject)s) is Window w)w.DialogResult=value;};return button;}
 static bool Show(Window owner,string message,string title,bool confirm)
 {
  var dialog=new Window{Title=title,Owner=owner,Width=560,SizeToContent=SizeToContent.Height,MinHeight=200,MaxHeight=600,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  // Merging the owner's resources lets the dialog pick up the owner's styles.
  dialog.Resources.MergedDictionaries.Add(owner.Resources);
  var text=new TextBlock{Text=message,Foreground=Brushes.LightCyan,FontSize=14,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,24)};
  var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
  // Only confirm dialogs get a Cancel button, which also answers Escape.
  if(confirm){var cancel=new Button{Content="Cancel",IsCancel=true};cancel.Click+=(_,_)=>{dialog.DialogResult=false;};buttons.Children.Add(cancel);}
  var ok=new Button{Content=confirm?"Continue":"OK",IsDefault=true};ok.Click+=(_,_)=>{dialog.DialogResult=true;};buttons.Children.Add(ok);
  var panel=new StackPanel{Margin=new Thickness(26)};panel.Children.Add(text);panel.Children.Add(buttons);
  // Motion mode comes from MainWindow when that is the owner, else 1. ShowDialog returns a
  // nullable bool, so closing by the title bar's close button counts as false.
  StudioChrome.Apply(dialog,panel,owner is MainWindow main?main.CinematicMotionMode:1);return dialog.ShowDialog()==true;
 }
}
public sealed class ExportOptions
{
 /// <summary>
 /// Defaults: 48 kHz, 24-bit, mastering and dither on.
 /// </summary>
 public int Rate{get;set;}=48000;public int Bits{get;set;}=24;public bool Master{get;set;}=true;public bool Dither{get;set;}=true;
 public double TargetLufs{get;set;}=-14;public double CeilingDb{get;set;}=-1;
 /// <summary>
 /// Accepts only 44.1/48/96 kHz, 16/24/32 bits, a finite loudness target of -30 to -8 LUFS and a
 /// finite ceiling of -6 to -0.1 dB; anything else throws InvalidDataException.
 /// </summary>
 public void Validate(){if(Rate is not(44100 or 48000 or 96000)||Bits is not(16 or 24 or 32)||!double.IsFinite(TargetLufs)||TargetLufs<-30||TargetLufs>-8||!double.IsFinite(CeilingDb)||CeilingDb<-6||CeilingDb>-.1)throw new InvalidDataException("Invalid master/export settings.");}}
