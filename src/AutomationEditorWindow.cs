/*
 * Builds a dialog that edits one clip's gain and pan automation as a table of text rows, each
 * holding a time, a gain and a pan. Preset buttons replace the rows with fade shapes. Keep parses
 * the rows, checks them against the clip and the allowed ranges, and publishes them through Gain
 * and Pan. Any failure shows its message and leaves the dialog open.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace Valvalin;
public sealed class AutomationEditorWindow : Window {
 /// <summary>
 /// Both lists start empty and are reassigned by the Keep handler.
 /// </summary>
 public List<AutomationPoint> Gain { get; private set; } = [];
 public List<AutomationPoint> Pan { get; private set; } = [];
 public AutomationEditorWindow(MainWindow owner,AudioTrack clip){if(owner.IsLoaded)Owner=owner;Resources.MergedDictionaries.Add(owner.Resources);Title="GAIN / PAN AUTOMATION";Width=750;Height=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  // Row times are both lanes' breakpoint times plus 0 and the clip duration, deduplicated and
  // sorted. Each lane is sampled at every time with Automation.ValueAt, and the clip's static gain
  // or pan is passed as the fallback.
  var rows=new ObservableCollection<AutomationRow>();foreach(var t in Enumerable.Concat(clip.GainAutomation.Select(p=>p.Seconds),clip.PanAutomation.Select(p=>p.Seconds)).Append(0).Append(clip.Duration).Distinct().Order())rows.Add(new AutomationRow{Seconds=t.ToString("0.000",CultureInfo.InvariantCulture),Gain=Automation.ValueAt(clip.GainAutomation,t,clip.Gain).ToString("0.000",CultureInfo.InvariantCulture),Pan=Automation.ValueAt(clip.PanAutomation,t,clip.Pan).ToString("0.000",CultureInfo.InvariantCulture)});
  // Preset rows always take the clip's static pan, so any preset flattens pan automation.
  void add(double time,double value)=>rows.Add(new AutomationRow{Seconds=time.ToString("0.000",CultureInfo.InvariantCulture),Gain=value.ToString("0.000",CultureInfo.InvariantCulture),Pan=clip.Pan.ToString("0.000",CultureInfo.InvariantCulture)});
  var root=new DockPanel{Margin=new Thickness(24)};
  var intro=new TextBlock{Text="SHAPE THE VOLUME\nFade the beginning or end of a clip. Choose a starting move below, or open Advanced to set individual volume and pan points.",Foreground=Brushes.LightCyan,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,20)};DockPanel.SetDock(intro,Dock.Top);root.Children.Add(intro);
  var grid=new DataGrid{ItemsSource=rows,AutoGenerateColumns=true,CanUserAddRows=true,CanUserDeleteRows=true,Background=new SolidColorBrush(Color.FromRgb(18,28,44)),Foreground=Brushes.White};var error=new TextBlock{Foreground=Brushes.LightPink,TextWrapping=TextWrapping.Wrap};
  var confirm=new StackPanel();confirm.Children.Add(error);var apply=new Button{Content="Keep automation",Margin=new Thickness(0,15,0,0)};confirm.Children.Add(apply);DockPanel.SetDock(confirm,Dock.Bottom);root.Children.Add(confirm);
  // Each handler captures its own loop label. The fade length is min(1, duration/3): a 6 s clip
  // with Fade both gives (0,0), (1,gain), (5,gain), (6,0), and a 1.5 s clip uses 0.5 s. Reset
  // leaves two rows at the clip gain.
  var controls=new StackPanel();controls.Children.Add(SoundDesignControls.Label("Choose a volume move, then Keep. This replaces this clip’s automation when applied. Close to cancel.",13));var presets=new WrapPanel();foreach(var selected in new[]{"Fade in","Fade out","Fade both","Reset"}){var button=new Button{Content=selected};void fade(object?a,RoutedEventArgs b){rows.Clear();double duration=clip.Duration,transition=Math.Min(1,duration/3);add(0,selected is "Fade in"or "Fade both"?0:clip.Gain);if(selected is "Fade in"or "Fade both")add(transition,clip.Gain);if(selected is "Fade out"or "Fade both")add(duration-transition,clip.Gain);add(duration,selected is "Fade out"or "Fade both"?0:clip.Gain);}button.Click+=fade;presets.Children.Add(button);}controls.Children.Add(presets);grid.MaxHeight=250;controls.Children.Add(SoundDesignControls.Advanced(grid,"Advanced · edit volume & pan points"));root.Children.Add(controls);
  // CommitEdit pushes unfinished cell and row edits into rows before parsing. A non-numeric cell
  // makes double.Parse throw. Gain must lie in 0..2 and pan in -1..1.
  apply.Click+=(_,_)=>{try{grid.CommitEdit(DataGridEditingUnit.Cell,true);grid.CommitEdit(DataGridEditingUnit.Row,true);var parsed=rows.Select(r=>(Seconds:double.Parse(r.Seconds,CultureInfo.InvariantCulture),Gain:double.Parse(r.Gain,CultureInfo.InvariantCulture),Pan:double.Parse(r.Pan,CultureInfo.InvariantCulture))).OrderBy(r=>r.Seconds).ToArray();if(parsed.Any(p=>p.Seconds>clip.Duration))throw new InvalidOperationException("Keep automation inside the clip duration.");Gain=parsed.Select(p=>new AutomationPoint(p.Seconds,p.Gain)).ToList();Pan=parsed.Select(p=>new AutomationPoint(p.Seconds,p.Pan)).ToList();Automation.Validate(Gain,0,2);Automation.Validate(Pan,-1,1);DialogResult=true;}catch(Exception e){error.Text=e.Message;}};StudioChrome.Apply(this,root,owner.CinematicMotionMode);}
}
