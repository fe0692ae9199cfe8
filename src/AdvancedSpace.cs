/*
 * A stereo reverb that passes each channel through a predelay buffer, then averages six damped
 * feedback comb delays, then sends the result through four all-pass diffusers in series. The
 * predelay mixes the inputs 70/30 across channels. Call Process once per sample pair, since state
 * carries over between calls.
 */
namespace Valvalin;

// Lush late-reflection tail using delay-network feedback plus diffusion all-passes.
// It is deterministic and allocation-free per sample.
public sealed class AdvancedSpace
{
 readonly float[][][] comb=new float[2][][],allpass=new float[2][][];
 /// <summary>
 /// One-pole lowpass state for each comb.
 /// </summary>
 readonly float[,] memory=new float[2,6];
 readonly int[,] positions=new int[2,6],diffusion=new int[2,4];
 readonly float[][] pre;
 int preAt;readonly float feedback,damping;
 public AdvancedSpace(float size,float damp,float predelayMs)
 {
  // At size 0 feedback is .35, and at size 1 it is .94.
  feedback=.35f+size*.59f;damping=damp;
  // 48 samples per millisecond at 48 kHz, so 20 ms gives 960 samples.
  int delay=Math.Max(1,(int)Math.Round(predelayMs*48));
  pre=[new float[delay],new float[delay]];
  int[] combs={1493,1747,1999,2371,2749,3253},aps={173,337,521,733};
  for(int channel=0;channel<2;channel++)
  {
   // Right-channel lines are longer by 37 samples, which makes the two channels' echo patterns
   // differ.
   comb[channel]=combs.Select(n=>new float[(int)(n*(.65+size*.7))+channel*37]).ToArray();
   allpass[channel]=aps.Select(n=>new float[n+channel*23]).ToArray();
  }
 }
 public void Process(float left,float right,out float wetLeft,out float wetRight)
 {
  Span<float> input=[left,right],output=stackalloc float[2];
  for(int channel=0;channel<2;channel++)
  {
   float diffused=pre[channel][preAt];
   pre[channel][preAt]=input[channel]*.7f+input[1-channel]*.3f;
   float sum=0;
   for(int i=0;i<6;i++)
   {
    var line=comb[channel][i];int at=positions[channel,i];
    float value=line[at];memory[channel,i]=value*(1-damping)+memory[channel,i]*damping;
    line[at]=diffused+memory[channel,i]*feedback;
    positions[channel,i]=(at+1)%line.Length;sum+=value/6;
   }
   for(int i=0;i<4;i++)
   {
    var line=allpass[channel][i];int at=diffusion[channel,i];
    float delayed=line[at];line[at]=sum+delayed*.5f;
    sum=delayed-sum;diffusion[channel,i]=(at+1)%line.Length;
   }
   output[channel]=sum;
  }
  // Both predelay buffers have the same length, so they share one index.
  preAt=(preAt+1)%pre[0].Length;
  wetLeft=output[0];wetRight=output[1];
 }
}
