/*
 * Draws a session's clips as one row per lane below a 32-pixel bar ruler, and turns mouse input
 * into seek, select, drag and context-menu requests. It raises these as events and leaves the
 * edits to the host. Horizontal position maps linearly to seconds over VisibleSeconds, and each
 * TrackHeight row holds one distinct LaneKey, so drawing, hit testing and dragging share the same
 * two conversions. A left drag stores only a proposed position, source in/out and lane; OnRender
 * draws them as a ghost and OnMouseUp reports them through ClipDragged. Setting Session or the
 * other properties does not redraw by itself.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valvalin;

public sealed class TimelineView : FrameworkElement
{
    public Session Session { get; set; } = new();
    public string SelectedId { get; set; } = "";
    public double Playhead { get; set; }
    public bool SnapEnabled { get; set; } = true;
    public bool Recording { get; set; }
    public event Action<double>? Seek;
    public event Action<AudioTrack>? Select;
    public event Action<string, AudioTrack?, double>? ClipCommand;
    /// <summary>
    /// When this returns false, dragging, tool opening and the context menu are blocked; when it is
    /// unset, editing counts as allowed everywhere.
    /// </summary>
    public Func<bool>? EditingAvailable { get; set; }
    /// <summary>
    /// When unset, the paste entry is disabled.
    /// </summary>
    public Func<bool>? ClipboardAvailable { get; set; }
    /// <summary>
    /// Lane under the last right-click, or empty when the click fell on the ruler or below the last
    /// lane; it is set before the menu opens, so command handlers can read it.
    /// </summary>
    public string ContextLane { get; private set; } = "";
    public const double TrackHeight = 102;
    /// <summary>
    /// Empty, "move", "trim-start" or "trim-end"; chosen on mouse-down from where the clip was
    /// grabbed.
    /// </summary>
    private string dragMode = "";
    private AudioTrack? dragging;
    private Point dragOrigin;
    /// <summary>
    /// Edit proposed by the drag so far: position in session seconds, in/out in source-file
    /// seconds. The track itself changes only through ClipDragged on release.
    /// </summary>
    private double proposedPosition, proposedIn, proposedOut;
    private string proposedLane = "";
    public TimelineView()
    {
        ClipToBounds = true; Focusable = true;
        ToolTip = "Right-click a clip to split, cut, copy, duplicate or delete. Double-click to open studio tools.";
    }
    public event Action? OpenTools;
    public bool ShowLoop { get; set; }
    public event Action<AudioTrack, double, double, double, string>? ClipDragged;
    /// <summary>
    /// Lane order is order of first appearance in Session.Tracks and is recomputed on each access,
    /// so row indexes shift when tracks are reordered or a lane's last clip goes away.
    /// </summary>
    public string[] Lanes => Session.Tracks.Select(t => t.LaneKey).Distinct().ToArray();
    /// <summary>
    /// Rounds to the nearest quarter beat through SongTempo: for a steady 120 BPM, 1.30 s is beat
    /// 2.6, times 4 is 10.4, rounded to 10, giving beat 2.5 = 1.25 s.
    /// </summary>
    private double Snap(double seconds) => SnapEnabled ? SongTempo.Seconds(Session, Math.Round(SongTempo.Beat(Session, seconds) * 4) / 4) : seconds;
    private AudioTrack? Hit(Point p)
    {
        int row = (int)((p.Y - 32) / TrackHeight);
        // The explicit Y test is needed because a pointer inside the ruler gives a value between
        // -1 and 0, which the int cast truncates to row 0.
        if (p.Y < 32 || row < 0 || row >= Lanes.Length) return null;
        string lane = Lanes[row];
        double time = p.X / Math.Max(1, ActualWidth) * VisibleSeconds;
        // LastOrDefault picks the latest overlapping clip in the list, which is the one OnRender
        // drew on top.
        return Session.Tracks.LastOrDefault(t => t.LaneKey == lane && time >= t.Position && time < t.Position + t.Duration);
    }
    /// <summary>
    /// The span is at least 20 s, otherwise the later of the session end and the last marker plus 3
    /// s of headroom; e.g. a 45 s session with a marker at 50 s shows 53 s.
    /// </summary>
    private double VisibleSeconds => Math.Max(20, Math.Max(Session.Duration,
        Session.Markers.Count == 0 ? 0 : Session.Markers.Max(m => m.Seconds)) + 3);
    private static Brush Color(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;
    private void Label(DrawingContext dc,string label,double x,double y,double size,Brush brush) => dc.DrawText(new(
        label,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new("Segoe UI"),size,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip),new(x,y));
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);double w = ActualWidth,h=ActualHeight;if(w<=0)return;
        dc.DrawRectangle(Color("#D910151E"),null,new(0,0,w,h));
        dc.DrawRectangle(Color("#ED1B2230"),null,new(0,0,w,32));
        // pps is pixels per second; bar is the length in seconds of a four-beat bar at
        // Session.Bpm, used only to space ruler labels.
        double pps = w/VisibleSeconds,bar=240/Session.Bpm;
        // Only every stride-th bar is drawn, so labels stay about 55 px apart or more: at 120 BPM
        // a bar is 2 s, at 10 px/s that is 20 px, so stride = ceil(2.75) = 3.
        int stride=Math.Max(1,(int)Math.Ceiling(55/(bar*pps)));
        // The loop end is capped at the control width; nothing is drawn when the range is empty or
        // reversed.
        if(ShowLoop){double a=Session.LoopStart*pps,b=Math.Min(w,Session.LoopEnd*pps);if(b>a){dc.DrawRectangle(Color("#224DD8D1"),null,new(a,0,b-a,h));Label(dc,"LOOP",a+5,21,8,Color("#55DED1"));}}
        // bar4 counts bars; bar4*4 is the bar's first beat, turned into seconds by SongTempo.
        // Labels are one-based.
        for(int bar4=0;SongTempo.Seconds(Session,bar4*4)<VisibleSeconds;bar4+=stride){
            double x=SongTempo.Seconds(Session,bar4*4)*pps;dc.DrawLine(new(Color("#273043"),1),new(x,32),new(x,h));
            Label(dc,(bar4+1).ToString(),x+7,8,10,Color("#96A2BC"));
        }
        for(int i=0;i<Session.Tracks.Count;i++){
            // The vertical slot comes from the clip's lane row, not its list index; clips under 2
            // px wide are widened so they stay visible.
            var t=Session.Tracks[i];double y=32+Array.IndexOf(Lanes,t.LaneKey)*TrackHeight, x=t.Position*pps,cw=Math.Max(2,t.Duration*pps);
            var rect=new Rect(x+1,y+9,cw-1,TrackHeight-18);Brush accent=Color(t.Color);
            // Inactive takes draw at quarter opacity. The three pushes (opacity, the clip below
            // the ruler, the clip rectangle) are matched by the three Pops at the end of the loop,
            // so any added push needs another Pop.
            dc.PushOpacity(t.TakeActive?1:.25);
            dc.DrawLine(new(Color("#222B3A"),1),new(0,y+TrackHeight),new(w,y+TrackHeight));
            dc.PushClip(new RectangleGeometry(new Rect(0,32,w,Math.Max(0,h-32))));
            dc.DrawRoundedRectangle(Color(t.Id==SelectedId?"#233A43":"#1C2A35"),new(accent,t.Id==SelectedId?1.5:.6),rect,5,5);
            dc.PushClip(new RectangleGeometry(rect));
            Label(dc,t.Name,x+10,y+14,11,accent);
            // A peak is sampled every 2 px: each column maps to a source-file time, then
            // proportionally into Peaks, clamped to a valid index. E.g. SourceIn 1 s, FileDuration
            // 10 s, 1000 peaks, 100 px/s, px 50 gives 1.5 s and index 150. Peaks extend 26 px each
            // way from y+59.
            if(t.Peaks.Length>0&&t.FileDuration>0){for(double px=3;px<cw-2;px+=2){int pi=(int)Math.Clamp((t.SourceIn+px/pps)/t.FileDuration*t.Peaks.Length,0,t.Peaks.Length-1);double peak=t.Peaks[pi]*26;dc.DrawLine(new(t.Mute?Color("#526175"):accent,1),new(x+px,y+59-peak),new(x+px,y+59+peak));}}
            if(t.Id==SelectedId){dc.DrawLine(new(accent,3),new(x+4,y+45),new(x+4,y+73));dc.DrawLine(new(accent,3),new(x+cw-4,y+45),new(x+cw-4,y+73));}
            // Each fade ramp is capped at half the clip width so the in and out ramps never cross.
            if(t.FadeSeconds>0){dc.DrawLine(new(Brushes.Gold,1),new(x,y+TrackHeight-12),new(x+Math.Min(cw/2,t.FadeSeconds*pps),y+12));dc.DrawLine(new(Brushes.Gold,1),new(x+cw-Math.Min(cw/2,t.FadeSeconds*pps),y+12),new(x+cw,y+TrackHeight-12));}
            // Automation Seconds are offsets from the clip start; Value rises 35 px per unit above
            // a baseline 10 px from the row bottom.
            if(t.GainAutomation.Count>0){for(int p=1;p<t.GainAutomation.Count;p++)dc.DrawLine(new(Brushes.Gold,1.5),new(x+t.GainAutomation[p-1].Seconds*pps,y+TrackHeight-10-t.GainAutomation[p-1].Value*35),new(x+t.GainAutomation[p].Seconds*pps,y+TrackHeight-10-t.GainAutomation[p].Value*35));}
            dc.Pop();dc.Pop();dc.Pop();
        }
        // An unknown proposed lane (index -1) falls back to row 0; the ghost's width is the
        // proposed source span.
        if(dragging is not null){int lane=Array.IndexOf(Lanes,proposedLane);dc.DrawRoundedRectangle(Color("#334FE1D7"),new(Brushes.White,1),new(proposedPosition*pps,32+Math.Max(0,lane)*TrackHeight+9,Math.Max(2,(proposedOut-proposedIn)*pps),TrackHeight-18),5,5);Label(dc,dragMode+" · "+proposedPosition.ToString("0.000")+"s",proposedPosition*pps+8,32+Math.Max(0,lane)*TrackHeight+34,10,Brushes.White);}
        foreach(var marker in Session.Markers){double x=marker.Seconds*pps;if(x>w)continue;dc.DrawLine(new(Color("#558CCBFF"),1),new(x,19),new(x,h));dc.DrawEllipse(Color("#8CCBFF"),null,new(x,18),3,3);Label(dc,marker.Name,x+5,19,9,Color("#A8D9FF"));}
        var head = Playhead * pps;if(head<=w){var brush=Color(Recording?"#FF718C":"#EEEAF9");dc.DrawLine(new(brush,1),new(head,0),new(head,h));dc.DrawEllipse(brush,null,new(head,6),4,4);}
    }
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button seeks or drags; the context menu is built on right-button release.
        if(e.ChangedButton!=MouseButton.Left) return;
        Focus();
        Point p=e.GetPosition(this);
        AudioTrack? hit=Hit(p);
        // A press away from any clip seeks to the snapped, clamped time, except while recording.
        if(hit is null){ if(!Recording)Seek?.Invoke(Snap(Math.Clamp(p.X/Math.Max(1,ActualWidth)*VisibleSeconds,0,VisibleSeconds))); return; }
        Select?.Invoke(hit);
        // Selection still happens when editing is unavailable; only tool opening and dragging are
        // blocked.
        if(EditingAvailable?.Invoke()==false)return;
        // The second press of a double-click opens tools and starts no drag.
        if(e.ClickCount==2){OpenTools?.Invoke();return;}
        // Proposals start at the clip's current values, so a release with no movement compares
        // equal and commits nothing.
        dragging=hit;dragOrigin=p;proposedPosition=hit.Position;proposedIn=hit.SourceIn;proposedOut=hit.SourceOut;proposedLane=hit.LaneKey;
        double left=hit.Position/VisibleSeconds*ActualWidth,right=(hit.Position+hit.Duration)/VisibleSeconds*ActualWidth;
        // Within 8 px of an edge trims that edge; the left edge wins when both are close, as on a
        // clip under 16 px wide.
        dragMode=Math.Abs(p.X-left)<8?"trim-start":Math.Abs(p.X-right)<8?"trim-end":"move";
        // Capture keeps move and release events arriving when the pointer leaves the control.
        CaptureMouse();e.Handled=true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);if(dragging is null)return;
        // The offset is taken from the press point and applied to the clip's original values on
        // each move, so snapping never accumulates. Trim-start keeps the start between where
        // SourceIn would reach 0 (and 0 s) and 20 ms before the clip end, shifting proposedIn by
        // the same amount. Trim-end turns the snapped new end into an out point: Position 10,
        // SourceIn 2, Duration 5 dragged +1 s gives 2+16-10 = 8, kept between SourceIn+0.02 and
        // FileDuration.
        Point p=e.GetPosition(this);double deltaX=(p.X-dragOrigin.X)/Math.Max(1,ActualWidth)*VisibleSeconds;
        // A move snaps the new start and stops at 0; the lane follows the pointer row, clamped to
        // existing lanes.
        if(dragMode=="move"){proposedPosition=Math.Max(0,Snap(dragging.Position+deltaX));
            int lane=Math.Clamp((int)((p.Y-32)/TrackHeight),0,Lanes.Length-1);proposedLane=Lanes[lane];}
        else if(dragMode=="trim-start"){double start=Math.Clamp(Snap(dragging.Position+deltaX),Math.Max(0,dragging.Position-dragging.SourceIn),dragging.Position+dragging.Duration-.02);proposedPosition=start;proposedIn=dragging.SourceIn+(start-dragging.Position);}
        else proposedOut=Math.Clamp(dragging.SourceIn+Snap(dragging.Position+dragging.Duration+deltaX)-dragging.Position,dragging.SourceIn+.02,dragging.FileDuration);
        // Only the ghost is redrawn during the drag.
        InvalidateVisual();
    }
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);if(dragging is null||e.ChangedButton!=MouseButton.Left)return;
        // The track is kept in a local because releasing capture runs OnLostMouseCapture, which
        // also clears dragging.
        var track=dragging;dragging=null;ReleaseMouseCapture();
        // Differences under 0.1 ms count as no change, so a plain click on a clip raises no
        // ClipDragged.
        bool changed=Math.Abs(proposedPosition-track.Position)>.0001||Math.Abs(proposedIn-track.SourceIn)>.0001||Math.Abs(proposedOut-track.SourceOut)>.0001||proposedLane!=track.LaneKey;
        // Editing availability is checked again here, since it can change during the drag.
        if((EditingAvailable?.Invoke()??true)&&changed)
            ClipDragged?.Invoke(track,proposedPosition,proposedIn,proposedOut,proposedLane);
        InvalidateVisual();
    }
    // A drag whose capture is lost ends without an edit, so a later release commits nothing stale.
    protected override void OnLostMouseCapture(MouseEventArgs e) { base.OnLostMouseCapture(e); if(dragging is null)return; dragging=null; InvalidateVisual(); }
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        if(EditingAvailable?.Invoke()==false)return;
        Focus();
        Point p = e.GetPosition(this);
        // Same row math as Hit, repeated so ContextLane is also set over empty space in a lane.
        int row=(int)((p.Y-32)/TrackHeight);
        ContextLane=p.Y>=32&&row>=0&&row<Lanes.Length?Lanes[row]:"";
        double time = Math.Clamp(p.X / Math.Max(1, ActualWidth) * VisibleSeconds, 0, VisibleSeconds);
        // Right-click selects the clip under the pointer before the menu is built.
        AudioTrack? clip = Hit(p);if(clip!=null)Select?.Invoke(clip);
        // Snapping comes after the hit test, so the clip is found at the raw pointer time while
        // commands get the snapped time, which can fall just outside that clip.
        time=Snap(time);
        var menu=new ContextMenu{Background=Color("#131D2D"),Foreground=Color("#E8F5FC"),BorderBrush=Color("#35455C")};
        // Each entry raises ClipCommand with its command name, the clicked clip (null over empty
        // space) and the snapped time captured when the menu is built.
        void item(string label,string command,bool enabled=true)
        { var entry=new MenuItem{Header=label,IsEnabled=enabled,Foreground=Color("#E8F5FC"),Background=Color("#131D2D")};
            entry.Click+=delegate{ClipCommand?.Invoke(command,clip,time);}; menu.Items.Add(entry);
        }
        // Split and both trims are enabled only when the time is more than 20 ms inside the clip,
        // the same minimum the drag code keeps.
        if(clip!=null){item("Split here","split",time>clip.Position+.02&&time<clip.Position+clip.Duration-.02);menu.Items.Add(new Separator());item("Cut clip     Ctrl+X","cut");item("Copy clip     Ctrl+C","copy");item("Duplicate clip     Ctrl+D","duplicate");item("Delete clip     Del","delete");menu.Items.Add(new Separator());
            item("Trim start to here","trim-start",time>clip.Position+.02&&time<clip.Position+clip.Duration-.02);item("Trim end to here","trim-end",time>clip.Position+.02&&time<clip.Position+clip.Duration-.02);
            item("Fade edges · 10 ms","fade");item("Remove edge fades","unfade");
            // MIDI editing is offered only for clips with Midi data, and the pattern entry only
            // when that data has a BeatProject.
            item("Move to a new track lane","new-lane");item("Use this take","take");item("Edit gain / pan automation","automation");if(clip.Midi!=null)item("Edit MIDI notes","midi");if(clip.Midi?.BeatProject!=null)item("Edit Beat Director pattern banks","beat");menu.Items.Add(new Separator());}
        item("Set loop start here","loop-start");item("Set loop end here","loop-end");item("Paste clip here     Ctrl+V","paste",ClipboardAvailable?.Invoke()??false);
        item("Undo     Ctrl+Z","undo");
        // Marking the event handled keeps the right-click from bubbling further.
        ContextMenu=menu;menu.IsOpen=true;e.Handled=true;
    }
}
