/*
 * Draws a dark rounded panel with one colored bar for each value in Levels, sized to the element's
 * current width and height.
 */
using System.Windows;
using System.Windows.Media;

namespace Valvalin;

public sealed class SpectrumView : FrameworkElement
{
    public float[] Levels { get; set; } = new float[16];
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc); dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(12, 20, 32)), null, new Rect(0,0,ActualWidth,ActualHeight), 4, 4);
        // An empty Levels array divides by 1 instead of 0.
        double barWidth = ActualWidth / Math.Max(1, Levels.Length);
        // Each bar is at least 2 units tall, and a level of 1 fills the height less 8. The color
        // moves from (95,220,225) for bar 0 to (135,170,225) for bar 10.
        for (int i=0;i<Levels.Length;i++){double height=Math.Max(2,Levels[i]*(ActualHeight-8));var color=Color.FromRgb((byte)(95+i*4),(byte)(220-i*5),225);dc.DrawRoundedRectangle(new SolidColorBrush(color),null,new Rect(i*barWidth+2,ActualHeight-4-height,Math.Max(1,barWidth-4),height),2,2);}        
    }
}
