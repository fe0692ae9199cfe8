/*
 * Dialog that time-fits the selected beat clip to the song's tempo. Create fitted preview parses
 * the original BPM and any anchors, renders a re-timed WAV into folder on a worker thread, and
 * prepares a clip copy that points at it. The play buttons audition that copy or the original on
 * its own, and Keep passes the copy to commit and closes the window. The working flag blocks
 * re-entry and closing while a render or commit is running.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Valvalin;

public sealed class BeatFitWindow:Window {
    private readonly AudioEngine audio=new();
    public BeatFitWindow(MainWindow owner, Session session, AudioTrack selected, string folder, Func<AudioTrack,Task> commit) {
        // Owner is set only if the main window is loaded, because WPF rejects an owner that has
        // not been shown; the owner's resources are merged in so its styles apply.
        if(owner.IsLoaded)Owner=owner; Resources.MergedDictionaries.Add(owner.Resources);
        Title="ELASTIC / FIT YOUR BEAT";Width=860;Height=680;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel=new StackPanel{Margin=new(30)};panel.Children.Add(SoundDesignControls.Label("YOUR BEAT. YOUR PACE.",29));
        panel.Children.Add(SoundDesignControls.Label("Enter the original tempo, then preview a fit to your song’s tempo map. Pitch is preserved using waveform-similarity stretching. Close without Keep to cancel. Results can have artifacts; listen first.",13));
        var bpm=new TextBox{Text=session.Bpm.ToString(CultureInfo.InvariantCulture),Width=100,HorizontalAlignment=HorizontalAlignment.Left};
        panel.Children.Add(SoundDesignControls.Label("Original beat BPM",12));panel.Children.Add(bpm);
        var anchors=new TextBox{AcceptsReturn=true,Height=130,Text="",VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        var anchorPanel=new StackPanel();anchorPanel.Children.Add(SoundDesignControls.Label("Optional anchors: source seconds,target beat relative to clip start. Include 0,0 and the final source duration/end beat. Leave blank for automatic uniform beat fitting.",12));anchorPanel.Children.Add(anchors);panel.Children.Add(SoundDesignControls.Advanced(anchorPanel,"Advanced · custom warp markers"));
        var status=SoundDesignControls.Label($"Selected: {selected.Name} · song {session.Bpm:0.##} BPM",12);panel.Children.Add(status);
        var row=new WrapPanel();var preview=new Button{Content="Create fitted preview"};var hear=new Button{Content="▶ Fitted preview",IsEnabled=false};var original=new Button{Content="▶ Original"};var stop=new Button{Content="■ Stop"};var keep=new Button{Content="Keep fitted beat",IsEnabled=false};
        AudioTrack? rendered=null;bool working=false;
        // Any edit drops the render and disables Fitted preview and Keep, so Keep only ever
        // commits a render made from the current text.
        void Invalidate(){rendered=null;hear.IsEnabled=keep.IsEnabled=false;audio.StopPlayback();}
        bpm.TextChanged+=(_,_)=>Invalidate();anchors.TextChanged+=(_,_)=>Invalidate();
        preview.Click+=async(_,_)=>{if(working)return;working=true;bpm.IsEnabled=anchors.IsEnabled=preview.IsEnabled=false;audio.StopPlayback();try{
            // Text is read here on the UI thread because the worker below cannot touch WPF
            // controls; a bad number throws into the catch and shows up in status.
            var sourceBpm=double.Parse(bpm.Text,CultureInfo.InvariantCulture);var anchorText=anchors.Text;var target=ProjectStore.Clone(session);double startBeat=SongTempo.Beat(session,selected.Position);
            // Blank anchors mean uniform fitting. Otherwise each line must be exactly source
            // seconds,target beat; for example, 2.5,4 becomes WarpAnchor(2.5, 4).
            var fitted=await Task.Run(()=>{var source=ClipAudio.Load(selected,600);var points=string.IsNullOrWhiteSpace(anchorText)?BeatWarp.Uniform(source,sourceBpm,startBeat,target):anchorText.Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(line=>{var v=line.Trim().Split(',');if(v.Length!=2)throw new ArgumentException("Use source seconds,target beat pairs.");return new WarpAnchor(double.Parse(v[0],CultureInfo.InvariantCulture),double.Parse(v[1],CultureInfo.InvariantCulture));}).ToList();
                // The copy gets the new file, a source range from 0 to the rendered length, and no
                // gain, pan or plugin automation and no MIDI.
                var audio=BeatWarp.Render(source,points,startBeat,target);var path=Path.Combine(folder,"Fitted-"+Guid.NewGuid().ToString("N")+".wav");audio.Write(path);var copy=ClipEdits.Copy(selected);BeatWarp.Retain(copy);copy.File=path;copy.SourceIn=0;copy.SourceOut=audio.Seconds;copy.GainAutomation=new();copy.PanAutomation=new();foreach(var plugin in copy.Plugins.Slots)plugin.Automation.Clear();copy.Midi=null;AudioFiles.Inspect(copy);return copy;});
            rendered=fitted;status.Text="Fitted preview ready. Compare with Original, then Keep. Existing clip automation is cleared for the newly timed audio; Undo restores it.";hear.IsEnabled=keep.IsEnabled=true;
        } catch(Exception e){status.Text=e.Message;} finally {working=false;bpm.IsEnabled=anchors.IsEnabled=preview.IsEnabled=true;} };
        // Plays a copy moved to position 0 with no output bus or sends, in a one-track session, so
        // only that clip is heard from its start.
        async Task Play(AudioTrack track){try{audio.StopPlayback();var copy=ClipEdits.Copy(track);copy.Position=0;copy.OutputBus="";copy.Sends=[];await audio.PlayAsync(new Session{Tracks=[copy]},0,-1,false);}catch(Exception e){status.Text=e.Message;}}
        hear.Click+=async(_,_)=>{if(rendered!=null)await Play(rendered);}; original.Click+=async(_,_)=>await Play(selected);stop.Click+=(_,_)=>audio.StopPlayback();
        // working is cleared before Close because the Closing handler cancels while it is set; if
        // commit throws, the window stays open and shows the error.
        keep.Click+=async(_,_)=>{if(working||rendered==null)return;working=true;try{audio.StopPlayback();await commit(rendered);working=false;Close();}catch(Exception e){status.Text=e.Message;}finally{working=false;}};
        foreach(var button in new[]{preview,original,hear,stop,keep})row.Children.Add(button);panel.Children.Add(row);Closing+=(_,e)=>{if(working)e.Cancel=true;};Closed+=(_,_)=>audio.Dispose();StudioChrome.Apply(this,panel,owner.CinematicMotionMode);
    }
}
