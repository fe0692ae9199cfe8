/*
 * Saves and loads a named effect rack as indented JSON in a RackPresetDocument whose Format and
 * Version mark the file kind. The rack is validated both before writing and after reading.
 */
using System.Text.Json;

namespace Valvalin;

public sealed class RackPresetDocument
{
    public string Format { get; set; } = "VALVALIN-RACK";
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "My sound";
    public TrackEffects Effects { get; set; } = new();
}

public static class RackPresets
{
    /// <summary>
    /// The JSON goes to a .tmp file first and is then moved over the target, so the final path is
    /// replaced only by a fully written file.
    /// </summary>
    public static void Save(string path, string name, TrackEffects effects) { effects.Validate(); effects.ValidateRack(); if (string.IsNullOrWhiteSpace(name) || name.Length > 100) throw new InvalidDataException("Choose a preset name up to 100 characters."); string full=Path.GetFullPath(path), temp=full+".tmp"; Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllText(temp, JsonSerializer.Serialize(new RackPresetDocument{Name=name,Effects=NativeRack.Copy(effects)},new JsonSerializerOptions{WriteIndented=true})); File.Move(temp,full,true); }
    /// <summary>
    /// The size check runs before the whole file is read into memory.
    /// </summary>
    public static RackPresetDocument Load(string path) { if(new FileInfo(path).Length>65536) throw new InvalidDataException("Preset file is too large."); var preset=JsonSerializer.Deserialize<RackPresetDocument>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty preset."); if(preset.Format!="VALVALIN-RACK"||preset.Version!=1||preset.Name is null||preset.Name.Length>100||preset.Effects is null) throw new InvalidDataException("Unsupported rack preset."); preset.Effects.Validate(); preset.Effects.ValidateRack(); return preset; }
}
