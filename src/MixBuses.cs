/*
 * Keeps track and bus routing consistent. Reconcile silently clears output buses, sends and
 * sidechain lanes that name a missing bus or track lane. Validate throws InvalidDataException on
 * the first broken rule. Both build hash sets of bus ids and track LaneKeys first, and test every
 * reference against them. An empty string stands for "no target", so it is the value Reconcile
 * writes and the one Validate accepts without a lookup.
 */
namespace Valvalin;
public sealed class BusSend{public bool PreFader{get;set;} public string BusId{get;set;}=""; public float Gain{get;set;}=.25f;}
public sealed class MixBus{public string Id{get;set;}=Guid.NewGuid().ToString("N");public string Name{get;set;}="New bus";public float Gain{get;set;}=1;public TrackEffects Effects{get;set;}=new();public string SidechainLane{get;set;}="";}
public static class MixRouting
{
 public static void Reconcile(Session session)
 {
  var ids=session.Buses.Select(b=>b.Id).ToHashSet();
  var lanes=session.Tracks.Select(t=>t.LaneKey).ToHashSet();
  // Enumerates a copy of Sends so that entries can be removed from the live list during the loop.
  foreach(var t in session.Tracks){if(!ids.Contains(t.OutputBus))t.OutputBus="";foreach(var m in t.Sends.ToArray())if(!ids.Contains(m.BusId))t.Sends.Remove(m);}
  foreach(var b in session.Buses){if(!lanes.Contains(b.SidechainLane))b.SidechainLane="";}
  if(!lanes.Contains(session.MasterSidechainLane))session.MasterSidechainLane="";
 }
 /// <summary>
 /// Builds a throwaway AudioTrack only to reuse its TailSeconds calculation for a bus's effects.
 /// </summary>
 public static double Tail(TrackEffects effects){var t=new AudioTrack{Effects=effects};return t.TailSeconds;}
 public static void Validate(Session session)
 {
  // Caps the session at 16 buses and rejects duplicate ids.
  if(session.Buses==null||session.Buses.Count>16||session.Buses.Select(b=>b.Id).Distinct().Count()!=session.Buses.Count)throw new InvalidDataException("Use up to sixteen uniquely named buses.");
  var ids=session.Buses.Select(b=>b.Id).ToHashSet();var lanes=session.Tracks.Select(t=>t.LaneKey).ToHashSet();
  // A bus id must parse as a 32-hex-digit Guid in "N" form, which is the format MixBus generates.
  // Gain must be finite and within 0 to 2.
  foreach(var b in session.Buses){if(!Guid.TryParseExact(b.Id,"N",out _)||b.Name==null||b.Name.Length>100||!float.IsFinite(b.Gain)||b.Gain<0||b.Gain>2||b.Effects==null||b.SidechainLane==null||(b.SidechainLane!=""&&!lanes.Contains(b.SidechainLane)))throw new InvalidDataException("Invalid mix bus.");b.Effects.Validate();b.Effects.ValidateRack();}
  // Track insert slots may not be enabled with a sidechain input. Each track allows at most 16
  // sends, no two to the same bus, and each send must reach an existing bus with a finite gain
  // from 0 to 2.
  foreach(var t in session.Tracks){if(t.Plugins==null)throw new InvalidDataException("Missing track insert settings.");t.Plugins.Validate();if(t.Plugins.Slots.Any(s=>s.Enabled&&s.Sidechain))throw new InvalidDataException("Track inserts do not expose auxiliary sidechain inputs.");if(t.OutputBus==null||(t.OutputBus!=""&&!ids.Contains(t.OutputBus)||t.Sends is null or{Count:>16}||t.Sends.Select(s=>s.BusId).Distinct().Count()!=t.Sends.Count||t.Sends.Any(s=>!ids.Contains(s.BusId)||!float.IsFinite(s.Gain)||s.Gain<0||s.Gain>2)))throw new InvalidDataException("Invalid track routing.");}
  if(session.MasterEffects==null||session.MasterPlugins==null||session.MasterSidechainLane==null||(session.MasterSidechainLane!=""&&!lanes.Contains(session.MasterSidechainLane)))throw new InvalidDataException("Invalid master routing.");
  session.MasterEffects.Validate();session.MasterEffects.ValidateRack();session.MasterPlugins.Validate();
 }
}
