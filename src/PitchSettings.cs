/*
 * Immutable records holding pitch settings with defaults, optional MIDI note targets spanning
 * start and end times, and optional timing-region edits.
 */
using System.Collections.Generic;
namespace Valvalin
{
public sealed record NoteTarget(double Start,double End,int Midi);
public sealed record PitchSettings(int Root=0,string Scale="Chromatic",double Strength=.75,double RetuneMs=40,double Humanize=0,double GlideProtection=0,bool PreserveVibrato=false,double FormantSemitones=0,List<NoteTarget>? Targets=null,List<TimingRegion>? TimingEdits=null);
}
