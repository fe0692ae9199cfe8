/*
 * A dialog edits the session's tempo map as beat,BPM lines, parses and validates them, and passes
 * them to the caller's apply delegate with the alignment choice. While apply runs, the inputs are
 * disabled and a cancellation source is held. Closing during that time is refused and cancels the
 * work instead. The window closes itself only after apply completes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

public sealed class TempoMapWindow : Window
{
    public TempoMapWindow(MainWindow owner,Session session,Func<List<TempoPoint>,bool,CancellationToken,Task> apply)
    {
        if(owner.IsLoaded)Owner=owner;Resources.MergedDictionaries.Add(owner.Resources);Title="MOTION / SONG TEMPO MAP";Width=800;Height=650;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel=new StackPanel{Margin=new(28)};
        panel.Children.Add(SoundDesignControls.Label("LET THE SONG CHANGE PACE.",28));
        panel.Children.Add(SoundDesignControls.Label("Add tempo changes by beat number, starting at beat 0. Keep the default song tempo for any section before your first change. Example: 0,120 then 32,128. Audio alignment creates new files, preserves source versions and supports half to double duration per region.",13));
        // Invariant culture keeps the decimal point a period, so a value such as 120.5 never
        // becomes 120,5 and splits into three fields when parsed back.
        var map=new TextBox{Text=string.Join("\n",session.TempoMap.Select(p=>p.Beat.ToString(CultureInfo.InvariantCulture)+","+p.Bpm.ToString(CultureInfo.InvariantCulture))),AcceptsReturn=true,Height=180,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        panel.Children.Add(map);
        var align=new CheckBox{Content="Align audio, clip positions, automation, markers and loop range to the new tempo map",IsChecked=true,Margin=new(0,16,0,12)};
        panel.Children.Add(align);
        panel.Children.Add(SoundDesignControls.Label("Audio alignment is offline and limited to ten-minute clips. Rendered pitch effects stay in the audio; source versions are retained. Uncheck alignment to change only the ruler and plugin transport.",11));
        var status=SoundDesignControls.Label("Your existing session is unchanged until the operation finishes.",12);panel.Children.Add(status);
        var applyButton=new Button{Content="Apply tempo map"};CancellationTokenSource? work=null;
        // A click while work is set returns at once, so only one apply runs at a time. A line such
        // as "32,128" becomes beat 32 at 128 BPM. A wrong field count, a non-number or a failed
        // SongTempo.Validate lands in the status label before apply is ever called. After a
        // successful apply, work is cleared before Close so the Closing handler lets the window
        // go.
        applyButton.Click+=async(_,_)=>{if(work!=null)return;try{var values=new List<TempoPoint>();foreach(var line in map.Text.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)){var pair=line.Trim().Split(',');if(pair.Length!=2)throw new ArgumentException("Use one beat,BPM pair per line.");values.Add(new(double.Parse(pair[0],CultureInfo.InvariantCulture),double.Parse(pair[1],CultureInfo.InvariantCulture)));}SongTempo.Validate(values);work=new();map.IsEnabled=align.IsEnabled=applyButton.IsEnabled=false;status.Text="Rendering tempo-aligned media… Close to cancel safely.";await apply(values,align.IsChecked==true,work.Token);work.Dispose();work=null;Close();}catch(OperationCanceledException){status.Text="Canceled. The original session is unchanged.";}catch(Exception ex){status.Text=ex.Message;}finally{work?.Dispose();work=null;map.IsEnabled=align.IsEnabled=applyButton.IsEnabled=true;}};
        panel.Children.Add(applyButton);
        // Setting e.Cancel keeps the window open until apply observes the token and the finally
        // block clears work.
        Closing+=(_,e)=>{if(work!=null){e.Cancel=true;work.Cancel();}};StudioChrome.Apply(this,panel,owner.CinematicMotionMode);}
}
