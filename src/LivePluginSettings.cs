using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvalin;

/// <summary>
/// One VST3 insert of a live chain: the module, its saved state, fixed parameter values and
/// parameter automation (seconds from the chain's automation origin).
/// </summary>
public sealed class LivePluginSlot
{
    public string Module { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Sidechain { get; set; }
    public string StateBase64 { get; set; } = "";
    public Dictionary<uint, double> Parameters { get; set; } = [];
    public Dictionary<uint, List<AutomationPoint>> Automation { get; set; } = [];
}

/// <summary>
/// A chain of up to four live VST3 inserts for a track, the master or the input monitor. The
/// transport fields are set by the mixer for each stream and are not saved.
/// </summary>
public sealed class LivePluginSettings
{
    public List<LivePluginSlot> Slots { get; set; } = [];
    public double TailSeconds { get; set; }
    [JsonIgnore] public bool Active => Slots.Any(s => s.Enabled);
    [JsonIgnore] public double Bpm { get; set; } = 120;
    [JsonIgnore] public double StartSeconds { get; set; }
    [JsonIgnore] public List<TempoPoint> TempoMap { get; set; } = [];
    [JsonIgnore] public double LoopStart { get; set; }
    [JsonIgnore] public double LoopEnd { get; set; }
    [JsonIgnore] public double AutomationOriginSeconds { get; set; }
    public LivePluginSettings Copy()
    {
        var copy = JsonSerializer.Deserialize<LivePluginSettings>(JsonSerializer.Serialize(this))!;
        copy.Bpm = Bpm; copy.StartSeconds = StartSeconds; copy.TempoMap = TempoMap.ToList(); copy.LoopStart = LoopStart; copy.LoopEnd = LoopEnd; copy.AutomationOriginSeconds = AutomationOriginSeconds;
        return copy;
    }
    /// <summary>Throws InvalidDataException on any slot or value out of range, as MidiPattern.Validate does for its plugin fields.</summary>
    public void Validate()
    {
        if (Slots == null || Slots.Count > 4 || !double.IsFinite(TailSeconds) || TailSeconds is < 0 or > 10) throw new InvalidDataException("Invalid live plugin chain.");
        foreach (var slot in Slots)
        {
            if (slot == null || string.IsNullOrEmpty(slot.Module) || slot.Module.Length > 32768 || !slot.Module.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid live plugin module.");
            PluginState.Validate(slot.StateBase64);
            if (slot.Parameters == null || slot.Parameters.Count > 16384 || slot.Parameters.Values.Any(v => !double.IsFinite(v) || v < 0 || v > 1) || slot.Automation == null || slot.Automation.Count > 16384)
                throw new InvalidDataException("Invalid live plugin parameters.");
            foreach (var lane in slot.Automation.Values) Automation.Validate(lane, 0, 1);
        }
    }
}
