/*
 * Holds one pitch-track sample and derives its MIDI number and note name from Hertz.
 */
using System.Runtime.CompilerServices;
namespace Valvalin;
public sealed record PitchPoint(double Seconds,double Hertz,double Confidence){public double Midi=>Hertz>0?69+12*Math.Log2(Hertz/440):double.NaN;public string Note=>Hertz>0?MusicAnalysis.NoteName((int)Math.Round(Midi)):"Unvoiced";}
