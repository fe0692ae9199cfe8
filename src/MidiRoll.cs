/*
 * Holds an editable note pattern and a piano-roll control that draws and edits it with the mouse.
 * MidiPattern carries notes plus instrument settings, and Validate throws InvalidDataException on
 * anything out of range. MidiRoll maps pixels to beats and pitches through a 44-pixel keyboard
 * gutter on the left and a 24-pixel header on top, and OnRender, the hit tests and the mouse
 * handlers all share that mapping. Undo and redo keep whole-pattern JSON snapshots: a right-click
 * delete records one before removing, while a left-button gesture snapshots at mouse down and is
 * pushed at mouse up only if the pattern changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Valvalin;

public sealed class MidiNote {
    public double Beat { get; set; }
    public double Length { get; set; } = 1.0;
    public int Note { get; set; } = 60;
    public int Velocity { get; set; } = 100;
}
public sealed class MidiPattern {
    public string Instrument { get; set; } = "Glass Keys"; public string VstState { get; set; } = ""; public string VstModule { get; set; } = ""; public Dictionary<uint,double> VstParameters { get; set; } = []; public double Beats { get; set; } = 16; public List<MidiNote> Notes { get; set; } = [];
    public SampleVoice? Sampler { get; set; } public SynthVoice? Synth { get; set; } public BeatProject? BeatProject { get; set; }
    /// <summary>
    /// Plugin state is checked first, then the VST fields, then the instrument name, length and
    /// every note. A note may end up to 0.001 beat past Beats. Nested sound objects are validated
    /// when present, and the two VALVALIN Synth and Sampler instruments additionally require their
    /// settings object.
    /// </summary>
    public void Validate(){PluginState.Validate(VstState);if(VstModule == null||VstModule.Length>32768||VstModule!=""&&!VstModule.EndsWith(".vst3",StringComparison.OrdinalIgnoreCase)||VstParameters==null||VstParameters.Count>16384||VstParameters.Values.Any(v=>!double.IsFinite(v)||v<0||v>1))throw new System.IO.InvalidDataException("Invalid MIDI pattern.");if(Instrument is not ("Glass Keys" or "Aurora Pad" or "Pulse Lead" or "Sub Bass" or "VALVALIN Drums" or "VALVALIN Synth" or "VALVALIN Sampler")||!double.IsFinite(Beats)||Beats is <=0 or >1024||Notes==null||Notes.Count>4096||Notes.Any(n=>!double.IsFinite(n.Beat)||!double.IsFinite(n.Length)||n.Beat<0||n.Length<=0||n.Beat+n.Length>Beats+0.001||n.Note is<0 or>127||n.Velocity is<1 or>127))throw new System.IO.InvalidDataException("Invalid MIDI pattern.");Sampler?.Validate();Synth?.Validate();BeatProject?.Validate();if(Instrument=="VALVALIN Synth"&&Synth==null||Instrument=="VALVALIN Sampler"&&Sampler==null)throw new System.IO.InvalidDataException("Instrument sound settings are missing.");}
}
public sealed class MidiRoll : FrameworkElement
{
    public MidiPattern Pattern { get; set; } = new();
    private int Lowest = 36, Highest = 84;
    /// <summary>
    /// Both stacks hold serialized Pattern JSON; restoring one builds a new Pattern object, so any
    /// reference held to the previous Pattern or its notes no longer points at what is drawn.
    /// </summary>
    readonly System.Collections.Generic.Stack<string> undo=new(), redo=new();
    /// <summary>
    /// Drag state: the grabbed note and its values at mouse down. Moves are recomputed from these
    /// originals plus the total pointer offset, so snapping never accumulates drift.
    /// </summary>
    private MidiNote? drag; private double originalBeat, originalLength; private int originalNote, originalVelocity; private Point origin; private bool resize;
    /// <summary>
    /// Call before changing Pattern from outside so the snapshot holds the prior state; any new
    /// edit discards the redo chain.
    /// </summary>
    public void Remember(){undo.Push(System.Text.Json.JsonSerializer.Serialize(Pattern));redo.Clear();}
    public void ClearHistory(){undo.Clear();redo.Clear();}
    /// <summary>
    /// Ignored mid-drag. The current pattern is pushed onto the opposite stack before restoring, so
    /// undo and redo mirror each other.
    /// </summary>
    public void History(bool forward){if(drag!=null)return;var from=forward?redo:undo;var to=forward?undo:redo;if(from.Count==0)return;to.Push(System.Text.Json.JsonSerializer.Serialize(Pattern));Pattern=System.Text.Json.JsonSerializer.Deserialize<MidiPattern>(from.Pop())!;InvalidateVisual();}
    public MidiRoll() { Focusable = true; ClipToBounds = true; ToolTip = "Scroll to change octave range. Alt-drag a note vertically to change its velocity. Ctrl+Z/Y undo/redo note edits."; }
    /// <summary>
    /// The beat axis runs from x=44 to ActualWidth-10. With width 654 and 16 beats, x=344 gives
    /// 300/600*16 = 8.
    /// </summary>
    double BeatAt(double x) => Math.Clamp((x - 44) / Math.Max(1, ActualWidth - 54) * Pattern.Beats, 0, Pattern.Beats);
    /// <summary>
    /// Rows run from y=24 to ActualHeight-6 with Highest at the top. With height 520 and 49 rows,
    /// y=34 gives floor(10/490*49) = 1, so note 83.
    /// </summary>
    int NoteAt(double y) => (int)Math.Clamp(Highest - Math.Floor((y - 24) / Math.Max(1, ActualHeight - 30) * (Highest - Lowest + 1)), Lowest, Highest);
    /// <summary>
    /// Rounds to the nearest quarter beat: 1.13 becomes round(4.52)/4 = 1.25.
    /// </summary>
    double Snap(double value) => Math.Round(value * 4) / 4;
    /// <summary>
    /// Width and height are at least 3 pixels so very short notes stay visible and clickable;
    /// rowHeight-1 leaves a one-pixel gap between rows.
    /// </summary>
    Rect Bounds(MidiNote n) { var rowHeight = (ActualHeight - 30) / (Highest - Lowest + 1); return new Rect(44 + n.Beat / Pattern.Beats * (ActualWidth - 54), 24 + (Highest - n.Note) * rowHeight, Math.Max(3, n.Length / Pattern.Beats * (ActualWidth - 54)), Math.Max(3, rowHeight - 1)); }
    protected override void OnRender(DrawingContext dc) {
        // Too small to lay out the grid, so nothing is drawn.
        base.OnRender(dc); if (ActualWidth < 60 || ActualHeight < 60) return;
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(10,17,29)), null, new Rect(0,0,ActualWidth,ActualHeight));
        double height = (ActualHeight - 30) / (Highest - Lowest + 1);
        // Pitch classes 1, 3, 6, 8 and 10 get black keys; only C rows (n%12 == 0) are labelled.
        for (int n = Lowest; n <= Highest; n++) { double y = 24 + (Highest - n) * height; bool black = new[]{1,3,6,8,10}.Contains(n % 12); dc.DrawRectangle(black ? Brushes.Black : Brushes.LightSlateGray, null, new Rect(0,y,40,height-1)); if (n%12 == 0) dc.DrawText(new FormattedText(MusicAnalysis.NoteName(n), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(3,y)); dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(24,35,51)),.6),new Point(44,y),new Point(ActualWidth,y)); }
        // A line per whole beat, with brighter lines and a bar number every four beats.
        for (int beat=0; beat<=Pattern.Beats; beat++) { double x=44+beat/Pattern.Beats*(ActualWidth-54); dc.DrawLine(new Pen(beat%4==0?Brushes.SlateGray:new SolidColorBrush(Color.FromRgb(30,44,61)),beat%4==0?1:.5),new Point(x,24),new Point(x,ActualHeight)); if(beat%4==0)dc.DrawText(new FormattedText((beat/4+1).ToString(),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),10,Brushes.LightSlateGray,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x+4,3)); }
        // Opacity scales with velocity, from about 0.31 at velocity 1 to 1.0 at 127.
        foreach (var n in Pattern.Notes) { dc.PushOpacity(.30+.70*n.Velocity/127); dc.DrawRoundedRectangle(Brushes.Turquoise,new Pen(Brushes.LightCyan,.5),Bounds(n),2,2);dc.Pop(); }
    }
    /// <summary>
    /// Clicks in the gutter or header are ignored. LastOrDefault picks the note drawn last, which
    /// sits on top. A new note lands on the snapped beat, clamped so at least a quarter beat
    /// remains, and is at most one beat long. Grabbing within 8 pixels of a note's right edge
    /// resizes instead of moving; the mouse is captured so the drag continues outside the control.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e){base.OnMouseDown(e);Focus();var p=e.GetPosition(this);if(p.X<44||p.Y<24)return;var note=Pattern.Notes.LastOrDefault(n=>Bounds(n).Contains(p));if(e.ChangedButton==MouseButton.Right){if(note!=null){Remember();Pattern.Notes.Remove(note);}InvalidateVisual();return;}if(e.ChangedButton!=MouseButton.Left)return;gesture=System.Text.Json.JsonSerializer.Serialize(Pattern);if(note==null){if(Pattern.Notes.Count>=4096)return;var beat=Math.Clamp(Snap(BeatAt(p.X)),0,Pattern.Beats-.25);note=new MidiNote{Beat=beat,Length=Math.Min(1,Pattern.Beats-beat),Note=NoteAt(p.Y)};Pattern.Notes.Add(note);}drag=note;origin=p;originalBeat=drag.Beat;originalLength=drag.Length;originalNote=drag.Note;originalVelocity=drag.Velocity;resize=Math.Abs(p.X-Bounds(drag).Right)<8;CaptureMouse();InvalidateVisual();}
    /// <summary>
    /// Pattern JSON taken at left mouse down, compared at mouse up.
    /// </summary>
    private string? gesture;
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (drag == null) return;
        var p = e.GetPosition(this);
        // With Alt held, each pixel dragged upward raises velocity by one.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) { drag.Velocity = Math.Clamp(originalVelocity + (int)(origin.Y - p.Y), 1, 127); }
        else {
            // Horizontal pixel offset converted to beats using the same scale as BeatAt.
            double deltaBeat = (p.X - origin.X) / Math.Max(1, ActualWidth - 54) * Pattern.Beats;
            // Length stays between a quarter beat (or what remains, if less) and the end of the
            // pattern.
            if (resize) { drag.Length = Math.Clamp(Snap(originalLength + deltaBeat), Math.Min(.25, Pattern.Beats - drag.Beat), Pattern.Beats - drag.Beat); }
            else { drag.Beat = Math.Clamp(Snap(originalBeat + deltaBeat), 0, Pattern.Beats - drag.Length); drag.Note = Math.Clamp(originalNote + NoteAt(p.Y) - NoteAt(origin.Y), Lowest, Highest); }
        }
        InvalidateVisual();
    }
    /// <summary>
    /// Shifts the visible range by an octave while keeping its span: with 36..84 the span is 48, so
    /// Lowest stays within 0..79.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) { base.OnMouseWheel(e); int span = Highest - Lowest; Lowest = Math.Clamp(Lowest + (e.Delta > 0 ? 12 : -12), 0, 127 - span); Highest = Lowest + span; InvalidateVisual(); e.Handled = true; }
    /// <summary>
    /// The snapshot is pushed only if the pattern differs, so a plain click on an existing note
    /// adds no undo step.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e){base.OnMouseUp(e);if(gesture!=null&&gesture!=System.Text.Json.JsonSerializer.Serialize(Pattern)){undo.Push(gesture);redo.Clear();}gesture=null;drag=null;ReleaseMouseCapture();}
}
