/*
 * Holds the data that ProjectStore serializes: AudioTrack describes one clip with its media,
 * source range, processing, mix and take settings, and Session holds tempo, markers, buses, master
 * processing, the loop and the tracks. Members marked JsonIgnore are computed or kept only at run
 * time and are never saved. The two Duration properties and TailSeconds work out how long playback
 * must run, including effect tails.
 */
using System.Text.Json.Serialization;

namespace Valvalin;

public sealed class AudioTrack
{
    [JsonIgnore]
    public string LaneKey => string.IsNullOrEmpty(LaneId) ? Id : LaneId;
    /// <summary>
    /// New tracks get a 32-hex-digit "N" Guid, the only format Parse accepts.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public MidiPattern? Midi { get; set; }
    public string Name { get; set; } = "Audio";
    public string File { get; set; } = "";
    public double OriginalSourceIn { get; set; }
    public double OriginalSourceOut { get; set; }
    /// <summary>
    /// An empty string means no original file; Save, Load and CollectAsync skip it.
    /// </summary>
    public string OriginalFile { get; set; } = "";
    public List<string> RetainedFiles { get; set; } = [];
    public LivePluginSettings Plugins { get; set; } = new();
    public PitchSettings? PitchProcessing { get; set; }
    public TrackEffects Effects { get; set; } = new();
    public double FadeSeconds { get; set; }
    public string OutputBus { get; set; } = "";
    public List<BusSend> Sends { get; set; } = [];
    public double Position { get; set; }
    public double SourceIn { get; set; }
    public double SourceOut { get; set; }
    public float Gain { get; set; } = .8f;
    public float Pan { get; set; }
    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public string Color { get; set; } = "#55DED1";
    public string LaneId { get; set; } = "";
    public List<AutomationPoint> GainAutomation { get; set; } = [];
    public List<AutomationPoint> PanAutomation { get; set; } = [];
    public string TakeGroup { get; set; } = "";
    public bool TakeActive { get; set; } = true;
    /// <summary>
    /// Zero rather than negative when SourceOut is not greater than SourceIn.
    /// </summary>
    [JsonIgnore] public double Duration => Math.Max(0, SourceOut - SourceIn);
    /// <summary>
    /// With effects enabled, this takes the longer of the reverb-or-chorus tail and four echo
    /// repeats, then adds the plugin tail if plugins are active. Reverb takes precedence over
    /// chorus. For example, enhanced reverb with size 0.5 and 100 ms predelay gives 2 + 3.5 + 0.1 =
    /// 5.6 s, which beats a 500 ms echo's 2 s.
    /// </summary>
    [JsonIgnore] public double TailSeconds => (Effects.Enabled ? Math.Max(Effects.SpaceOn && Effects.ReverbMix > 0f ? (Effects.ReverbEnhanced ? 2f + Effects.ReverbSize * 7f + Effects.ReverbPredelayMs / 1000f : 2.5) : Effects.ChorusOn && Effects.ChorusMix > 0f ? .075 : 0, Effects.EchoOn && Effects.DelayMix > 0f ? Effects.DelayMs / 1000.0 * 4.0 : 0) : 0) + (Plugins.Active ? Plugins.TailSeconds : 0);
    [JsonIgnore] public float[] Peaks { get; set; } = [];
    [JsonIgnore] public double FileDuration { get; set; }
}

public sealed class Session
{
    public int Version { get; set; } = 5;
    public string Name { get; set; } = "Untitled session";
    public double Bpm { get; set; } = 120;
    public List<TempoPoint> TempoMap { get; set; } = [];
    public List<SessionMarker> Markers { get; set; } = [];
    public List<MixBus> Buses { get; set; } = [];
    public TrackEffects MasterEffects { get; set; } = new();
    public LivePluginSettings MasterPlugins { get; set; } = new();
    public string MasterSidechainLane { get; set; } = "";
    public double LoopStart { get; set; }
    public double LoopEnd { get; set; } = 8;
    public double RecordingOffsetMs { get; set; }
    public string Key { get; set; } = "Not analyzed";
    public List<AudioTrack> Tracks { get; set; } = [];
    /// <summary>
    /// The latest track end plus its tail, plus the longest bus tail, the master effect tail and
    /// any active master plugin tail; zero when there are no tracks.
    /// </summary>
    [JsonIgnore] public double Duration => Tracks.Count == 0 ? 0 : Tracks.Max(t => t.Position + t.Duration + t.TailSeconds) + (Buses.Count == 0 ? 0 : Buses.Max(b => MixRouting.Tail(b.Effects))) + MixRouting.Tail(MasterEffects) + (MasterPlugins.Active ? MasterPlugins.TailSeconds : 0);
}
