/*
 * Studio options persist as JSON under the local application data folder. Read returns defaults
 * whenever the file is missing, unparsable or fails any range or validation check, never a partly
 * checked object. Save writes a temporary file and then moves it over the old one, so a write that
 * fails leaves the previous file in place.
 */
using System.Text.Json;

namespace Valvalin;

// Durable studio-only preferences.
public sealed class StudioPreferences
{
    public bool PlayOpening{get;set;}=true; public bool RecordingFocus{get;set;}=true; public bool MonitorRack{get;set;}
    public bool BeatSync{get;set;}=true;
    public int? MotionMode{get;set;}
    public bool UseAsio{get;set;} public string AsioDriver{get;set;}=""; public int AsioInputChannel{get;set;} public bool Monitor{get;set;} public bool TuneMonitor{get;set;} public bool RecordAsTake{get;set;}
    public PitchSettings LivePitch{get;set;}=new(0,"Chromatic",0.75,40,0,0,false,0,null,null);
    public LivePluginSettings MonitorPlugins{get;set;}=new();
    public TrackEffects LiveRack{get;set;}=NativeRack.Preset("Clean vocal");
    static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ixbenex","VALVALIN","studio-settings.json");
    /// <summary>
    /// MotionMode may be null or 0 to 2, the ASIO input channel 0 to 127, and the driver name at
    /// most 300 characters and not null.
    /// </summary>
    public static StudioPreferences Read(){try{var v=JsonSerializer.Deserialize<StudioPreferences>(File.ReadAllText(FilePath))??new();if(v.MotionMode is <0 or >2||v.AsioInputChannel is <0 or >127||v.AsioDriver==null||v.AsioDriver.Length>300)throw new InvalidDataException();ValvalinPitchEngine.ValidateSettings(v.LivePitch,double.MaxValue);v.MonitorPlugins.Validate();v.LiveRack.Validate();v.LiveRack.ValidateRack();return v;}catch{return new();}}
    public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath+".tmp",JsonSerializer.Serialize(this));File.Move(FilePath+".tmp",FilePath,true);}
}
