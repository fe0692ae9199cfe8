/*
 * Runs a series of self-checks on pitch correction, pitch detection, formant shifting, project
 * persistence and slide protection, all driven by synthetic 48 kHz mono signals. Each check throws
 * InvalidOperationException on failure and otherwise appends its description to the returned list,
 * so the run stops at the first failing check. Measurement text files and before/after WAV files
 * are written into the given folder. The helpers at the bottom measure pitch and spectra
 * independently of the engine.
 */
using System.Numerics;
using System.IO;

namespace Valvalin;

public static class AdvancedPitchVerification
{
 public static List<string>Run(string folder){var checks=new List<string>();
  // The source tone is 432 Hz for 2 s, which is 96000 samples.
  static void Check(bool b,string name,ref List<string> s){if(!b)throw new InvalidOperationException("FAIL: "+name);s.Add(name);}var source=Tone(432,2);var clip=new ClipAudio(source,48000,1);
  // The note target spans .3 to 1.7 s at MIDI 72 (C5, 523.25 Hz), and NoteMean reads only .6 to
  // 1.4 s, so the measurement stays inside the region; the error in cents is
  // 1200·log2(measured/expected).
  var manual=ValvalinPitchEngine.Correct(clip,new PitchSettings(0,"Chromatic",1,0,0,0,false,0,[new NoteTarget(.3,1.7,72)],null));double hz=NoteMean(manual);Check(Math.Abs(1200*Math.Log2(hz/523.25113))<18,"Manual note target: selected phrase renders C5 within 18 cents",ref checks);manual.Write(Path.Combine(folder,"manual-C5.wav"));
  Check(Math.Abs(1200*Math.Log2(MusicAnalysis.DetectPitch(Tone(65.406,1),48000,0,4800).Hertz/65.406))<10,"Vocal range: C2 detection within 10 cents",ref checks);
  Check(Math.Abs(1200*Math.Log2(MusicAnalysis.DetectPitch(Tone(1108.731,1),48000,0,4800).Hertz/1108.731))<25,"Vocal range: C-sharp6 detection within 25 cents",ref checks);
  // A 3 s tone centered on MIDI 68.8, 20 cents below A4, with ±.18 semitone vibrato at 5 Hz;
  // accumulating phase keeps the waveform continuous while the frequency changes.
  var wave=new float[144000];double p=0;for(int i=0;i<wave.Length;i++){double m=68.8+.18*Math.Sin(Math.PI*10*i/48000);double f=440*Math.Pow(2,(m-69)/12);p+=Math.PI*2*f/48000;wave[i]=(float)(.3*Math.Sin(p));}
  var vibrato=new ClipAudio(wave,48000,1);
  // The Natural and Hard settings differ only in the fourth argument (30 against 0) and the
  // boolean.
  var natural=ValvalinPitchEngine.Correct(vibrato,new PitchSettings(0,"Chromatic",1,30,0,0,true,0,null,null));
  var hard=ValvalinPitchEngine.Correct(vibrato,new PitchSettings(0,"Chromatic",1,0,0,0,false,0,null,null));
  double before=VibratoDepth(Deviations(vibrato)),nat=VibratoDepth(Deviations(natural)),hardD=VibratoDepth(Deviations(hard));
  File.WriteAllText(Path.Combine(folder,"vibrato-measurement.txt"),$"Before {before:F5} semitones; Natural {nat:F5}; Hard {hardD:F5}");
  // Natural must keep more than 55% of the original spread, and Hard must fall below 80% of
  // Natural.
  Check(nat>before*.55&&hardD<nat*.8,"Vibrato control: Natural retains modulation while Hard quantizes it",ref checks);
  vibrato.Write(Path.Combine(folder,"vibrato-before.wav"));natural.Write(Path.Combine(folder,"vibrato-natural.wav"));hard.Write(Path.Combine(folder,"vibrato-hard.wav"));
  // Two seconds of 40 harmonics of 120 Hz, each weighted by three Gaussian bumps centered at 500,
  // 1500 and 2600 Hz and by 1/√h; e records the peak magnitude.
  var vowel=new float[96000];double e=0;for(int i=0;i<vowel.Length;i++){double v=0;for(int h=1;h<=40;h++){double f=120*h,envFormant=Math.Exp(-Math.Pow((f-500)/110,2)/2)+.7*Math.Exp(-Math.Pow((f-1500)/180,2)/2)+.4*Math.Exp(-Math.Pow((f-2600)/220,2)/2);v+=envFormant/Math.Sqrt(h)*Math.Sin(Math.PI*2*f*i/48000);}vowel[i]=(float)v;e=Math.Max(e,Math.Abs(v));}
  // Normalizes the peak to .45.
  for(int i=0;i<vowel.Length;i++)vowel[i]=(float)(vowel[i]/e*.45);
  var shifted=FormantProcessor.Shift(new ClipAudio(vowel,48000,1),4,120);
  double first=FormantCentroid(vowel),second=FormantCentroid(shifted.Samples),f0=NoteMean(shifted);
  File.WriteAllText(Path.Combine(folder,"formant-measurement.txt"),$"F1-band centroid {first:F2} -> {second:F2} Hz. Fundamental {f0:F3} Hz.");
  // The centroid of the 350 to 1000 Hz band must rise by more than 25 Hz.
  Check(second>first+25,"Formants: +4 semitones moves the vowel envelope upward",ref checks);
  Check(Math.Abs(1200*Math.Log2(f0/120))<12&&shifted.Samples.Length==vowel.Length,"Formants: fundamental and sample duration preserved",ref checks);
  Check(shifted.Samples.All(float.IsFinite)&&shifted.Samples.Max(x=>Math.Abs(x))<=.981,"Formants: finite output and protected peak level",ref checks);
  // Even with a different second argument, a zero shift must return samples identical to the
  // input.
  Check(FormantProcessor.Shift(new ClipAudio(vowel,48000,1),0,150).Samples.SequenceEqual(vowel),"Formants: zero shift is sample-exact bypass",ref checks);
  new ClipAudio(vowel,48000,1).Write(Path.Combine(folder,"vowel-before.wav"));shifted.Write(Path.Combine(folder,"vowel-formant-up.wav"));
  // A target starting at -1 s must raise ArgumentException; any other exception type propagates
  // out of Run.
  PitchSettings bounded=new PitchSettings(0,"Chromatic",.75,40,0,0,false,0,[new NoteTarget(-1,1,69)],null);bool rejected=false;try{ValvalinPitchEngine.Correct(new ClipAudio(source,48000,1),bounded);}catch(ArgumentException){rejected=true;}Check(rejected,"Manual note regions: invalid boundaries refused",ref checks);
  string input=Path.Combine(folder,"pitch-before.wav");var session=new Session{Tracks=[new AudioTrack{File=input,OriginalFile=input,OriginalSourceIn=.1,OriginalSourceOut=1.9,SourceOut=2,PitchProcessing=new PitchSettings(9,"Minor",.8,25,.5,.7,true,2,[new NoteTarget(.2,1.5,69)],null)}]};
  var loaded=ProjectStore.Parse(ProjectStore.Serialize(session)).Tracks[0];Check(loaded.PitchProcessing?.FormantSemitones==2&&loaded.PitchProcessing.Targets?.Single().Midi==69&&loaded.OriginalSourceIn==.1,"Project: advanced pitch settings, note targets and source anchors persist",ref checks);
  // 432 Hz is about 32 cents below A4, and the window of 435 to 439.4 Hz (about -20 to -2.4 cents)
  // requires movement toward 440 without an exact landing.
  double par=NoteMean(ValvalinPitchEngine.Correct(new ClipAudio(source,48000,1),new PitchSettings(0,"Chromatic",1,0,1,0,false,0,null,null)));
  Check(par>435&&par<439.4,"Humanize: held notes retain a small controlled detuning instead of rigid snapping",ref checks);
  Check(Math.Abs(FrequencyPeak(manual.Samples,480,560)-523.25113)<1,"Independent FFT: manual C5 output frequency verified within 1 Hz",ref checks);
  // A glide rising 6 semitones per second from MIDI 60, reaching 72 after 2 s.
  var glide=new float[96000];double gp=0;for(int i=0;i<glide.Length;i++){double midi=60+6*i/48000.0;gp+=Math.PI*2*440*Math.Pow(2,(midi-69)/12)/48000;glide[i]=(float)(.3*Math.Sin(gp));}
  // The default arguments are zero, so this differs from the protected run only in the sixth
  // argument.
  var snapped=ValvalinPitchEngine.Correct(new ClipAudio(glide,48000,1),new PitchSettings(0,"Chromatic",1,default,0,default,false,default,null,null));
  var protectedGlide=ValvalinPitchEngine.Correct(new ClipAudio(glide,48000,1),new PitchSettings(0,"Chromatic",1,0,0,1,false,0,null,null));
  double snappedDeviation=MinorDeviation(snapped),protectedDeviation=MinorDeviation(protectedGlide);
  File.WriteAllText(Path.Combine(folder,"glide-measurement.txt"),$"Chromatic deviation: rigid {snappedDeviation:F4}, protected {protectedDeviation:F4} semitones");
  // A glide that is not snapped averages about .25 semitones from the nearest note, while rigid
  // snapping pulls it toward 0.
  Check(protectedDeviation>snappedDeviation+.015,"Slide protection: intentional continuous motion retained relative to rigid tuning",ref checks);
  return checks;
 }
 internal static float[] Tone(double hz,double seconds)=>Enumerable.Range(0,(int)(seconds*48000)).Select(i=>(float)(.3*Math.Sin(Math.PI*2*hz*i/48000))).ToArray();
 /// <summary>
 /// Despite its name, this sorts the voiced frames inside the window and returns the 11th lowest,
 /// so it throws when fewer than 11 frames are found.
 /// </summary>
 internal static double NoteMean(ClipAudio a,double first=.6,double last=1.4)=>MusicAnalysis.PitchTrack(a.Mono(),a.Rate).Where(p=>p.Hertz>0&&p.Seconds>first&&p.Seconds<last).Select(p=>p.Hertz).Order().ElementAt(10);
 /// <summary>
 /// Returns the raw MIDI values between .5 and 2.5 s, not differences from a center.
 /// </summary>
 internal static double[] Deviations(ClipAudio a)=>MusicAnalysis.PitchTrack(a.Mono(),a.Rate).Where(p=>p.Hertz>0&&p.Seconds>.5&&p.Seconds<2.5).Select(p=>p.Midi).ToArray();
 /// <summary>
 /// Population standard deviation of the MIDI values; an empty array throws.
 /// </summary>
 internal static double VibratoDepth(double[] notes){double mean=notes.Average();return Math.Sqrt(notes.Average(x=>(x-mean)*(x-mean)));}
 /// <summary>
 /// Hann-windows 16384 samples starting at 0.5 s (sample 24000), so at least 40384 samples are
 /// needed; returns the power-weighted mean frequency of bins from 350 to 1000 Hz, spaced about
 /// 2.93 Hz apart.
 /// </summary>
 internal static double FormantCentroid(float[] samples){var spectrum=new Complex[16384];for(int i=0;i<spectrum.Length;i++)spectrum[i]=new Complex(samples[24000+i]*(.5-.5*Math.Cos(Math.PI*2*i/(spectrum.Length-1))),0);SpectralTransform.Fft(spectrum,false);double weighted=0,energy=0;for(int i=0;i<spectrum.Length/2;i++){double hz=i*48000.0/spectrum.Length;if(hz<350||hz>1000)continue;double pow=spectrum[i].Magnitude*spectrum[i].Magnitude;weighted+=hz*pow;energy+=pow;}return weighted/energy;}
 /// <summary>
 /// Uses 32768 samples from sample 24000, with bins about 1.46 Hz apart; parabolic interpolation on
 /// log magnitudes refines the peak, so 523.25 Hz lands between bins 357 and 358 (357.21).
 /// </summary>
 internal static double FrequencyPeak(float[] samples,double low,double high){var spectrum=new Complex[32768];for(int i=0;i<spectrum.Length;i++)spectrum[i]=new Complex(samples[24000+i]*(.5-.5*Math.Cos(Math.PI*2*i/(spectrum.Length-1))),0);SpectralTransform.Fft(spectrum,false);int first=(int)(low*spectrum.Length/48000),last=(int)(high*spectrum.Length/48000);int peak=Enumerable.Range(first,last-first).MaxBy(i=>spectrum[i].Magnitude);double a=Math.Log(spectrum[peak-1].Magnitude+1e-12),b=Math.Log(spectrum[peak].Magnitude+1e-12),c=Math.Log(spectrum[peak+1].Magnitude+1e-12);double offset=.5*(a-c)/(a-2*b+c);return(peak+offset)*48000.0/spectrum.Length;}
 /// <summary>
 /// Mean distance in semitones from the nearest whole MIDI note over .3 to 1.7 s.
 /// </summary>
 internal static double MinorDeviation(ClipAudio a)=>MusicAnalysis.PitchTrack(a.Mono(),48000).Where(p=>p.Hertz>0&&p.Seconds>.3&&p.Seconds<1.7).Average(p=>Math.Abs(p.Midi-Math.Round(p.Midi)));
}
