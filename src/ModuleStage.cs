/*
 * Draws a display-only panel for one of eight effect modules, chosen by Configure, which clamps
 * the index to 0–7 and copies the settings. Advance stores the latest peak for the bottom meter
 * and moves the animation phase only when the mode is 0. Each render plots 181 points of a
 * module-specific curve. Values from 0 to 1 run from the top margin to the bottom margin. Module 0
 * draws a measured EQ response, computed in Response when Configure selects it or when the first
 * render finds it empty.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using NAudio.Dsp;
namespace Valvalin;

public sealed class ModuleStage : FrameworkElement
{
 private readonly Color[] colors = {(Color)ColorConverter.ConvertFromString("#63F4DF"),(Color)ColorConverter.ConvertFromString("#FFCD77"),(Color)ColorConverter.ConvertFromString("#F497C8"),(Color)ColorConverter.ConvertFromString("#B59AFF"),(Color)ColorConverter.ConvertFromString("#78B8FF"),(Color)ColorConverter.ConvertFromString("#FFAA72"),(Color)ColorConverter.ConvertFromString("#BBA4FF"),(Color)ColorConverter.ConvertFromString("#7AF0C8")};
 private int module,motion;private double phase,peak;private TrackEffects settings=new();private float[] response=[];
 public ModuleStage(){Height=190;Margin=new Thickness(0,8,0,16);ClipToBounds=true;IsHitTestVisible=false;}
 public void Configure(int selected,TrackEffects effects,int mode){module=Math.Clamp(selected,0,7);settings=NativeRack.Copy(effects);motion=mode;if(module==0)Response();InvalidateVisual();}
 /// <summary>
 /// A NaN or infinite peak is shown as zero.
 /// </summary>
 public void Advance(double seconds,double measuredPeak,bool active){peak=double.IsFinite(measuredPeak)?Math.Clamp(measuredPeak,0,2):0;if(active&&motion==0)phase+=seconds;InvalidateVisual();}
 private void Response()
 {
  var transfer=new Complex[4096];
  // Starts from the "Dry reset" preset and copies only the tone settings, so the measured curve
  // reflects the EQ alone.
  var reference=NativeRack.Preset("Dry reset");reference.ToneOn=true;reference.HighPassHz=settings.HighPassHz;reference.LowDb=settings.LowDb;reference.LowHz=settings.LowHz;reference.MidHz=settings.MidHz;reference.MidQ=settings.MidQ;reference.PresenceDb=settings.PresenceDb;reference.AirDb=settings.AirDb;reference.AirHz=settings.AirHz;
  var probe=new EffectsProcessor(reference);
  // Feeds a 4096-sample unit impulse through the processor and keeps the left output as the real
  // part of the FFT input.
  for(var i=0;i<4096;i++){float left=i==0?1:0,right=left;probe.Process(ref left,ref right);transfer[i].X=left;}
  // Forward FFT of order 12, that is 2^12 = 4096 points, matching the buffer.
  FastFourierTransform.FFT(true,12,transfer);
  response=new float[2048];
  // NAudio's forward FFT scales by 1/n, so the magnitude is multiplied back by 4096. The 1e-8
  // floor limits silence to -160 dB. Only the lower 2048 bins, up to Nyquist, are kept.
  for(var i=0;i<response.Length;i++)response[i]=(float)(20*Math.Log10(Math.Max(1e-8,Math.Sqrt(transfer[i].X*transfer[i].X+transfer[i].Y*transfer[i].Y)*4096)));
 }
 protected override void OnRender(DrawingContext dc)
 {
  base.OnRender(dc);var w=ActualWidth;var h=ActualHeight;if(w<20||h<20)return;if(module==0&&response.Length<2)Response();
  var accent=colors[module];var glow=new SolidColorBrush(Color.FromArgb(48,accent.R,accent.G,accent.B));var linePen=new SolidColorBrush(accent);
  dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(12,20,35),Color.FromRgb(24,22,43),45),new Pen(glow,1),new Rect(0,0,w,h),10,10);
  var grid=new Pen(new SolidColorBrush(Color.FromArgb(35,accent.R,accent.G,accent.B)),1);
  for(var i=1;i<8;i++)dc.DrawLine(grid,new Point(i*w/8,25),new Point(i*w/8,h-25));
  for(var i=1;i<4;i++)dc.DrawLine(grid,new Point(15,i*h/4),new Point(w-15,i*h/4));
  if(motion!=2)for(var i=0;i<3;i++)dc.DrawEllipse(null,grid,new Point(w*.76+Math.Sin(phase*.2+i)*18,h*.5),45+i*24,20+i*15);
  var points=new List<Point>();
  const double left=20,right=20,bottom=30;var x0=left;var x1=w-right;var yTop=32.0;var yBottom=h-bottom;
  for(var step=0;step<=180;step++)
  {
   var u=step/180.0;double v=.5;
   switch(module)
   {
    // Frequency is log-spaced from 20 Hz to 20 kHz and mapped to a bin assuming 48 kHz. At u=0.5
    // this gives 632 Hz, or bin 53.97, interpolated between bins 53 and 54. ±24 dB fills the plot,
    // and 0 dB sits at the middle.
    case 0:var position=(20*Math.Pow(1000,u))*4096/48000;var position0=Math.Clamp((int)position,0,response.Length-2);var actual=response.Length==0?0:response[position0]+(response[position0+1]-response[position0])*(position-position0);v=.5-Math.Clamp(actual,-24,24)/48;break;
    // Soft-knee compressor curve over -60 to 0 dB input, drawn on a 66 dB output scale. With
    // threshold -20, ratio 4 and no knee, an input of -10 gives -10 + (0.25-1)×10 = -17.5 dB
    // before makeup gain.
    case 1:var inputDb=-60+u*60;var shifted=inputDb-settings.ThresholdDb;double knee=settings.KneeDb;var reduction=knee>0&&shifted>-knee/2&&shifted<knee/2?(1f/settings.Ratio-1)*Math.Pow(shifted+knee/2,2)/(2*knee):shifted>0?(1f/settings.Ratio-1)*shifted:0;var outputDb=inputDb+reduction+settings.MakeupDb;v=1-((outputDb+60)/66);break;
    // A bell in log frequency centred on DeEssHz, whose height grows with DeEss.
    case 2:var frequency=20*Math.Pow(1000,u);v=.5+Math.Exp(-Math.Pow(Math.Log(Math.Max(1,frequency)/settings.DeEssHz),2)*7)*settings.DeEss*.4;break;
    // Six echo taps, each decaying sharply, with amplitude scaled by feedback to the power of the
    // tap index.
    case 3:var echo=u*6;var tap=(int)echo;v=.82-Math.Exp(-(echo-tap)*22)*Math.Pow(settings.DelayFeedback,tap)*.65;break;
    case 4:v=.5+Math.Sin(u*45+phase*.8)*Math.Sin(u*19-phase*.3)*(.12+settings.ReverbSize*.2)*Math.Exp(-u*settings.ReverbDamping);break;
    // Blends the dry line with tanh saturation divided by tanh(drive), so ±1 still maps to ±1 at
    // any drive.
    case 5:var signal=u*2-1;var drive=1+settings.Drive*15;v=.5-(signal*(1-settings.DriveMix)+Math.Tanh(signal*drive)/Math.Tanh(drive)*settings.DriveMix)*.4;break;
    case 6:v=.5+Math.Sin(u*2*Math.PI+phase*settings.ChorusRate)*settings.ChorusDepthMs/25;break;
    default:v=.5+Math.Sin(u*Math.PI*2)*Math.Clamp(settings.StereoWidth,0,2)*.18;break;
   }
   points.Add(new Point(x0+u*(x1-x0),yTop+Math.Clamp(v,0,1)*(yBottom-yTop)));
  }
  var geometry=new StreamGeometry();using(var cx=geometry.Open()){cx.BeginFigure(points[0],false,false);cx.PolyLineTo(points.Skip(1).ToArray(),true,false);}geometry.Freeze();
  // A wide translucent stroke under a thin solid one produces the glow.
  dc.DrawGeometry(null,new Pen(glow,8),geometry);dc.DrawGeometry(null,new Pen(linePen,1.8),geometry);
  if(module==6)
  {
   // The wet chorus trace is offset by a quarter cycle from the dry one. It is scaled by the full
   // plot height without clamping, so ClipToBounds trims any overshoot.
   var wet=new StreamGeometry();using(var cx=wet.Open()){cx.BeginFigure(new Point(x0,h*.5),false,false);for(var step=1;step<=90;step++){var u=step/90.0;cx.LineTo(new Point(x0+u*(x1-x0),h*.5+Math.Sin(u*2*Math.PI+(phase*settings.ChorusRate)+Math.PI/2)*settings.ChorusDepthMs/25*(yBottom-yTop)),true,false);}}
   dc.DrawGeometry(null,new Pen(new SolidColorBrush(Color.FromRgb(236,168,255)),1.3),wet);
  }
  var caption=module==0?"ACTUAL FILTER RESPONSE / 20 Hz — 20 kHz":module==1?"INPUT / OUTPUT COMPRESSION CURVE":module==2?"SIBILANCE CONTROL / "+settings.DeEssHz.ToString("0")+" Hz":module==3?"ECHO / "+settings.DelayMs.ToString("0")+" ms · FEEDBACK "+settings.DelayFeedback.ToString("P0"):module==4?"DIFFUSION FIELD / "+(settings.ReverbEnhanced?"ENHANCED SPACE":"COMPACT SPACE"):module==5?"SOFT SATURATION TRANSFER":module==6?"MODULATED DELAY / "+settings.ChorusRate.ToString("0.0")+" Hz":"MID / SIDE WIDTH / "+settings.StereoWidth.ToString("0.00")+"×";
  dc.DrawText(new FormattedText(caption,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,linePen,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(15,10));
  // Peak is stored up to 2, but the meter fills only up to 1.
  dc.DrawRectangle(glow,null,new Rect(15,h-10,w-30,2));dc.DrawRectangle(linePen,null,new Rect(15,h-10,(w-30)*Math.Clamp(peak,0,1),2));
 }
}
