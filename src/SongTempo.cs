/*
 * Converts between beats and seconds over a piecewise-constant tempo map: the initial BPM holds
 * until the first point, then each point's BPM applies from its beat onward.
 */
using System.Collections.Generic;
namespace Valvalin
{
public sealed record TempoPoint(double Beat,double Bpm);
public static class SongTempo
{
 /// <summary>
 /// Null input or more than 256 points is rejected. Beats may start at 0 and must strictly
 /// increase, which the ordered walks below rely on.
 /// </summary>
 public static void Validate(IReadOnlyList<TempoPoint> points){if(points==null||points.Count>256)throw new System.IO.InvalidDataException("Use up to 256 tempo changes.");double last=-1;foreach(var p in points){if(!double.IsFinite(p.Beat)||p.Beat<0||p.Beat<=last||p.Beat>100000||!double.IsFinite(p.Bpm)||p.Bpm<20||p.Bpm>400)throw new System.IO.InvalidDataException("Tempo changes need increasing beats and tempos from 20 to 400 BPM.");last=p.Beat;}}
 /// <summary>
 /// Sums each whole segment before beat, then adds the remainder at the last BPM reached. For
 /// example, initial 120 with a point at beat 4 going to 60 gives beat 6 = 4·60/120 + 2·60/60 = 4
 /// s.
 /// </summary>
 public static double SecondsAtBeat(double beat,double initial,IReadOnlyList<TempoPoint> points){double seconds=0,previousBeat=0,bpm=initial;foreach(var point in points){if(point.Beat>beat)break;seconds+=(point.Beat-previousBeat)*60/bpm;previousBeat=point.Beat;bpm=point.Bpm;}return seconds+(beat-previousBeat)*60/bpm;}
 /// <summary>
 /// Stops at the first point whose start time lies past seconds. With the same map, 4 s passes beat
 /// 4 at 2 s, giving 4 + 2·60/60 = beat 6.
 /// </summary>
 public static double BeatAtSeconds(double seconds,double initial,IReadOnlyList<TempoPoint> points){double t=0,b=0,bpm=initial;foreach(var p in points){double n=t+(p.Beat-b)*60/bpm;if(n>seconds)break;t=n;b=p.Beat;bpm=p.Bpm;}return b+(seconds-t)*bpm/60;}
 /// <summary>
 /// The tiny tolerance lets a point that lands exactly on the computed beat, despite floating-point
 /// rounding, still count as in effect.
 /// </summary>
 public static double BpmAtSeconds(double seconds,double initial,IReadOnlyList<TempoPoint> points){double beat=BeatAtSeconds(seconds,initial,points),bpm=initial;foreach(var p in points){if(p.Beat>beat+.000000001)break;bpm=p.Bpm;}return bpm;}
 public static double Seconds(Session session,double beat)=>SecondsAtBeat(beat,session.Bpm,session.TempoMap);public static double Beat(Session session,double seconds)=>BeatAtSeconds(seconds,session.Bpm,session.TempoMap);
}
}
