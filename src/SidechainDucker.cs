/*
 * Ducks the main signal from a key signal, following the key's peak envelope. Attack and release
 * coefficients assume 48 samples per millisecond. A zero setting falls back to 10 ms attack or 120
 * ms release.
 */
namespace Valvalin;
public sealed class SidechainDucker
{
 private readonly TrackEffects settings;private double envelope;private readonly double attack,release;
 public SidechainDucker(TrackEffects value){settings=value;attack=1-Math.Exp(-1/(48*Math.Max(.1,value.AttackMs==0?10:value.AttackMs)));release=1-Math.Exp(-1/(48*Math.Max(1,value.ReleaseMs==0?120:value.ReleaseMs)));}
 public void Process(ref float left,ref float right,float keyLeft,float keyRight)
 {
  if(!settings.Enabled||!settings.DynamicsOn||settings.Wet==0)return;
  var input=Math.Max(Math.Abs(keyLeft),Math.Abs(keyRight));envelope+=(input-envelope)*(input>envelope?attack:release);
  var x=MusicAnalysis.Db(envelope)-settings.ThresholdDb;double gr;
  if(settings.KneeDb>0&&x>-settings.KneeDb/2&&x<settings.KneeDb/2)gr=(1f/settings.Ratio-1)*Math.Pow(x+settings.KneeDb/2,2)/(2*settings.KneeDb);
  else gr=x>0?(1f/settings.Ratio-1)*x:0;
  // Wet blends the gain toward unity: a 6 dB reduction gives 0.50, which becomes 0.75 at Wet 0.5.
  var gain=(float)Math.Pow(10,gr/20);gain=1+(gain-1)*settings.Wet;left*=gain;right*=gain;
 }
}
