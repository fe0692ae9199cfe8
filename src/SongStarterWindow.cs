/*
 * Builds a code-only WPF dialog where the user picks a style, a tempo, a key and a minor or major
 * scale, then passes them with a cancellation token to the create callback supplied by the caller.
 * While that callback runs, the inputs are disabled and the Cancel button signals the token.
 * Closing the window during that time is refused and turned into cancellation instead. Success
 * closes the dialog, while failure or cancellation is reported in the status label and the inputs
 * are restored.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace Valvalin
{
public sealed class SongStarterWindow:Window
{
 public SongStarterWindow(MainWindow owner,Func<string,double,int,bool,CancellationToken,Task> create)
 {
  // Owner is set only if the owner window is already loaded, and the owner's resources are merged
  // so resource lookups made by this window also resolve against them.
  if(owner.IsLoaded)Owner=owner;Resources.MergedDictionaries.Add(owner.Resources);Title="ORIGIN / YOUR NEXT SONG";Width=860;Height=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var p=new StackPanel{Margin=new Thickness(30)};p.Children.Add(SoundDesignControls.Label("A FIRST SPARK. A REAL SONG.",30));p.Children.Add(SoundDesignControls.Label("Choose a direction. VALVALIN creates an original, editable backing arrangement with intro, verses, choruses and an outro. Record your voice, change the notes, or replace the beat. Your existing session stays in Recovery.",14));
  var styles=new ListBox{Height=180,Background=new SolidColorBrush(Color.FromRgb(13,24,40)),Foreground=Brushes.LightCyan};foreach(string s in SongStarter.Styles)styles.Items.Add(s);
  styles.SelectedIndex=0;p.Children.Add(styles);
  var settings=new WrapPanel();var tempo=new TextBox{Text="120",Width=80};var key=new ComboBox{Width=90,MinWidth=90};foreach(string n in MusicAnalysis.Notes)key.Items.Add(n);key.SelectedIndex=0;var scale=new ComboBox();scale.Items.Add("Minor");scale.Items.Add("Major");scale.SelectedIndex=0;settings.Children.Add(SoundDesignControls.Label("TEMPO",12));settings.Children.Add(tempo);settings.Children.Add(SoundDesignControls.Label("KEY",12));settings.Children.Add(key);settings.Children.Add(scale);p.Children.Add(settings);
  var status=SoundDesignControls.Label("Original synthesized instruments. No third-party loops or generated vocal recording.",12);p.Children.Add(status);CancellationTokenSource? work=null;
  // work is non-null only while a creation is running; Cancel just signals it, and the build
  // handler's catch block updates the status.
  var actions=new WrapPanel();var build=new Button{Content="Create my starting song",Background=new SolidColorBrush(Color.FromRgb(31,113,108))};var cancel=new Button{Content="Cancel creation",IsEnabled=false};cancel.Click+=(_,_)=>work?.Cancel();
  // Re-entry is blocked while work exists. A tempo that fails to parse throws before anything is
  // disabled, and its message lands in the status label. The scale flag is true when index 0,
  // Minor, is selected. On success work is disposed and cleared before Close, so the Closing
  // handler lets the window go. The finally block always re-enables the inputs and clears work.
  build.Click+=async (_,_)=>{if(work!=null)return;try{if(!double.TryParse(tempo.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out double bpm))throw new ArgumentException("Enter a tempo from 60 to 180.");work=new CancellationTokenSource();bool busy=styles.IsEnabled=settings.IsEnabled=build.IsEnabled=false;cancel.IsEnabled=true;status.Text="Creating original editable instruments and song sections…";await create(styles.SelectedItem.ToString()!,bpm,key.SelectedIndex,scale.SelectedIndex==0,work.Token);work.Dispose();work=null;Close();}catch(OperationCanceledException){status.Text="Canceled. Your previous session is unchanged.";}catch(Exception ex){status.Text=ex.Message;}finally{work?.Dispose();work=null;bool busy=styles.IsEnabled=settings.IsEnabled=build.IsEnabled=true;cancel.IsEnabled=false;}};
  // While a creation runs, closing is cancelled and the token is signalled, so the window stays
  // open until create observes the cancellation and the state is reset.
  actions.Children.Add(build);actions.Children.Add(cancel);p.Children.Add(actions);Closing+=(_,e)=>{if(work!=null){e.Cancel=true;work.Cancel();}};
  // The panel is wrapped in an auto-scrolling viewer before the chrome is applied with the owner's
  // motion mode.
  StudioChrome.Apply(this,new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},owner.CinematicMotionMode);
 }
}
}
