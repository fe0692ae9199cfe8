/*
 * Plain data holders describing a plugin run and one identified, named parameter value, with
 * defaults and no behaviour.
 */
namespace Valvalin;


public sealed record PluginParameter(uint Id,string Name,double Value);

public sealed class PluginJob
{
    public string Module { get; set; } = ""; public string Input { get; set; } = ""; public string Output { get; set; } = "";
    /// <summary>
    /// Bpm starts at 120, and the other numbers and strings start at zero or empty.
    /// </summary>
    public double SourceIn { get; set; } public double SourceOut { get; set; } public double Bpm { get; set; } = 120;
    public string StateBase64 { get; set; } = ""; public Dictionary<uint, double> Parameters { get; set; } = [];
    public bool SnapshotOnly { get; set; } public bool OpenEditor { get; set; } public MidiPattern? Midi { get; set; }
    public bool InspectOnly { get; set; }
}
