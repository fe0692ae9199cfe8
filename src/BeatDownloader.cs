/*
 * Turns a pasted YouTube video link into a local MP3 or WAV beat. CanonicalUrl reduces the link to
 * a fixed watch URL, and StartInfo builds a bundled Python process that runs the yt_dlp module on
 * it inside a fresh temporary folder. DownloadAsync runs that process, reads its marker lines for
 * title and progress, then hands the downloaded AAC file to Convert. Convert writes to a hidden
 * partial file in the destination, which is renamed only after it succeeds, and a finally block
 * cleans up the partial file and the temporary folder.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.Wave;

namespace Valvalin;

public static class BeatDownloader {
    /// <summary>
    /// Bundled tool folder next to the executable; Available and StartInfo expect python.exe and
    /// node.exe directly inside it.
    /// </summary>
    public static readonly string Tools = Path.Combine(AppContext.BaseDirectory, "BeatTools");
    public static bool Available => File.Exists(Path.Combine(Tools,"python.exe")) && File.Exists(Path.Combine(Tools,"node.exe"));
    public static string CanonicalUrl(string text) {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) || u.Scheme != "https" || !u.IsDefaultPort || u.UserInfo != "")
            throw new ArgumentException("Paste an HTTPS YouTube video link.");
        var host = u.IdnHost.ToLowerInvariant();
        string id = ""; var parts = u.AbsolutePath.Split('/',StringSplitOptions.RemoveEmptyEntries);
        if (host == "youtu.be" && parts.Length == 1) id = parts[0];
        else if (host is "youtube.com" or "www.youtube.com" or "m.youtube.com" or "music.youtube.com") {
            // On /watch the id comes from the unescaped v parameter, and the last v wins if it
            // repeats; other paths take the second segment of /shorts/, /embed/ or /live/.
            if (u.AbsolutePath == "/watch")
                foreach (var item in u.Query.TrimStart('?').Split('&'))
                    { var kv = item.Split('=',2); if (kv.Length == 2 && kv[0] == "v") id = Uri.UnescapeDataString(kv[1]); }
            else if (parts.Length == 2 && parts[0] is "shorts" or "embed" or "live") id = parts[1];
        }
        // The id stays empty for any unrecognised host or path, so this one check rejects those as
        // well as malformed ids.
        if (!Regex.IsMatch(id,"^[A-Za-z0-9_-]{11}$"))
            throw new ArgumentException("Use a single YouTube video link, not a channel, playlist or search page.");
        return "https://www.youtube.com/watch?v=" + id;
    }
    internal static ProcessStartInfo StartInfo(string canonical, string directory) {
        var info = new ProcessStartInfo(Path.Combine(Tools,"python.exe")) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true, WorkingDirectory=directory };
        // Drops every inherited environment variable except the listed system and profile ones,
        // and limits PATH to the tool folder and the system folder.
        foreach (var name in info.Environment.Keys.ToArray())
            if (name is not ("SystemRoot" or "WINDIR" or "TEMP" or "TMP" or "USERPROFILE" or "LOCALAPPDATA" or "APPDATA"))
                info.Environment.Remove(name);
        info.Environment["PATH"]=$"{Tools}{Path.PathSeparator}{Environment.GetFolderPath(Environment.SpecialFolder.System)}";
        info.Environment["PYTHONUTF8"]="1"; info.Environment["PYTHONIOENCODING"]="utf-8"; info.Environment["NODE_NO_WARNINGS"]="1";
        // The two marker templates produce lines that Read in DownloadAsync parses, with the title
        // printed as a JSON string. Only m4a audio with an mp4a codec is selected, which is why
        // DownloadAsync looks for source.m4a. The match filter rejects live streams and anything
        // over 1800 seconds, and the -- keeps the URL from being read as an option.
        foreach (var arg in new[]{"-I","-B","-X","utf8","-m","yt_dlp","--ignore-config","--no-plugin-dirs","--no-remote-components","--no-js-runtimes","--js-runtimes","node:"+Path.Combine(Tools,"node.exe"),"--no-update","--no-cache-dir","--no-playlist","--no-colors","--newline","--progress","--progress-template","download:VALVALIN_PROGRESS:%(progress._percent_str)s","--print","after_move:VALVALIN_TITLE:%(title)j","--no-simulate","--socket-timeout","20","--retries","2","--fragment-retries","2","--max-filesize","150M","--match-filter","!is_live & duration <= 1800","--format","bestaudio[ext=m4a][acodec^=mp4a]","--output",Path.Combine(directory,"source.%(ext)s"),"--",canonical}) info.ArgumentList.Add(arg);
        return info;
    }
    /// <summary>
    /// Input and tools are checked before anything is created, and the temp folder is created
    /// before the try so the finally can remove it.
    /// </summary>
    public static async Task<DownloadedBeat> DownloadAsync(string url, string format, string destination, IProgress<string>? progress, CancellationToken cancel) {
        var canonical=CanonicalUrl(url); if(format is not ("mp3"or"wav"))throw new ArgumentException("Choose MP3 or WAV.");
        cancel.ThrowIfCancellationRequested(); if(!Available)throw new IOException("Beat Portal components are missing. Use Update & restart to get the full VALVALIN package.");
        destination=Path.GetFullPath(destination);Directory.CreateDirectory(destination);
        var root=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"IxbenexVALVALIN","BeatPortal"));var temp=Path.Combine(root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);string? partial=null;
        // Cancels on the caller's token or after 15 minutes; the catch filter turns only the
        // timeout into an IOException.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);timeout.CancelAfter(TimeSpan.FromMinutes(15));
        try {
            progress?.Report("Connecting to YouTube…");
            using var process=new Process{StartInfo=StartInfo(canonical,temp)}; string title="YouTube beat";
            var errors=new Queue<string>(); void Kill(){try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}}
            // Both pipes are drained at the same time. Only stderr lines containing ERROR: are
            // kept, cut to 600 characters, and only the last three are used in the failure
            // message.
            async Task Read(StreamReader reader,bool error){string? line;while((line=await reader.ReadLineAsync())!=null){
                if(line.StartsWith("VALVALIN_TITLE:"))try{title=JsonSerializer.Deserialize<string>(line[15..])??title;}catch(JsonException){}
                else if(line.StartsWith("VALVALIN_PROGRESS:")){var p=line[18..].Trim();if(Regex.IsMatch(p,@"^\d+(\.\d+)?%$"))progress?.Report("Downloading audio · "+p);}
                else if(error&&line.Contains("ERROR:")){errors.Enqueue(line.Length>600?line[..600]:line);while(errors.Count>3)errors.Dequeue();}}}
            process.Start();
            using var reg=timeout.Token.Register(Kill);
            var work=Task.WhenAll(Read(process.StandardOutput,false),Read(process.StandardError,true),process.WaitForExitAsync());
            // If the timeout killed the process, WhenAll still completes, and this throw routes
            // the run to the timeout catch instead of the exit-code check.
            await work;timeout.Token.ThrowIfCancellationRequested();
            if(process.ExitCode!=0)throw new IOException("YouTube could not provide this audio. It may be private, restricted, unavailable or temporarily blocked. Try another public video or import a local beat. "+string.Join(" ",errors));
            var source=Path.Combine(temp,"source.m4a");if(!File.Exists(source))throw new IOException("No downloadable AAC audio was found. Live streams and videos over 30 minutes are not supported.");
            // 150 MB is 157,286,400 bytes, the same limit passed to --max-filesize.
            if(new FileInfo(source).Length>150L*1024*1024)throw new IOException("Beat audio exceeds the 150 MB limit.");
            // Removes invalid file-name and control characters, trims spaces and dots, caps the
            // name at 90 characters and falls back to a default if nothing is left.
            var safe=new string(title.Where(c=>!Path.GetInvalidFileNameChars().Contains(c)&&!char.IsControl(c)).ToArray()).Trim(' ','.');if(safe.Length>90)safe=safe[..90];if(safe.Length==0)safe="YouTube beat";
            // The random 8-character suffix keeps repeated titles from colliding, since File.Move
            // below does not overwrite.
            var output=Path.Combine(destination,$"Beat - {safe} - {Guid.NewGuid().ToString("N")[..8]}.{format}");
            partial=Path.Combine(destination,$".valvalin-{Guid.NewGuid():N}.partial.{format}");
            progress?.Report($"Converting to {format.ToUpperInvariant()}…");
            var pending=partial;
            // partial is cleared only after the move succeeds, which keeps the finally from
            // deleting the finished file.
            await Task.Run(()=>Convert(source,pending,format,timeout.Token),timeout.Token);timeout.Token.ThrowIfCancellationRequested();File.Move(partial,output,false);partial=null;
            progress?.Report("Beat saved. Ready to import.");return new(output,title,canonical);
        } catch(OperationCanceledException) when(!cancel.IsCancellationRequested){throw new IOException("The download timed out. Try again or choose another video.");}
        finally {
            if(partial!=null&&File.Exists(partial))File.Delete(partial);
            // The folder is deleted only while it is still a GUID-named child of the BeatPortal
            // root; IO and access errors are ignored so cleanup never replaces the exception
            // already in flight.
            if(Path.GetDirectoryName(temp)==root&&Guid.TryParseExact(Path.GetFileName(temp),"N",out _))try{Directory.Delete(temp,true);}catch(IOException){}catch(UnauthorizedAccessException){}
        }
    }
    internal static void Convert(string source,string output,string format,CancellationToken cancel) {
        using var reader=new MediaFoundationReader(source);
        // The 1801-second ceiling allows one second beyond the 1800 seconds accepted at download.
        if(reader.WaveFormat.Channels is < 1 or > 2||reader.TotalTime.TotalSeconds is <=0 or >1801)throw new InvalidDataException("Choose mono or stereo audio up to 30 minutes long.");
        var cancelable=new CancelableAudio(reader,cancel);
        if(format=="mp3")MediaFoundationEncoder.EncodeToMp3(cancelable,output,320000);
        else if(format=="wav")WaveFileWriter.CreateWaveFile(output,cancelable);
        else throw new ArgumentException("Unsupported conversion format.");
        // Output under 100 bytes counts as empty.
        cancel.ThrowIfCancellationRequested();if(new FileInfo(output).Length<100)throw new IOException("The converted audio is empty.");
    }
    /// <summary>
    /// Checks the token before every Read, so a cancellation throws inside the encoder partway
    /// through the file.
    /// </summary>
    private sealed class CancelableAudio(IWaveProvider source,CancellationToken token):IWaveProvider{public WaveFormat WaveFormat=>source.WaveFormat;public int Read(byte[] buffer,int offset,int count){token.ThrowIfCancellationRequested();return source.Read(buffer,offset,count);}}
}
