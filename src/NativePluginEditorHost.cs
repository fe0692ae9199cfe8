/*
 * Hosts a VST3 plugin's own editor inside a WPF window through a native helper library. The
 * constructor opens the plugin, restores its saved state and parameter values, and takes the
 * editor size. BuildWindowCore then creates a child window and attaches the editor into it.
 * ReadState and ReadParameters read the live plugin back. They work only while the native context
 * is open, because CloseNative zeroes it. The context is closed once, from constructor failure,
 * attach failure, DestroyWindowCore or Dispose.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Valvalin;

public sealed class PluginEditorReply
{
    public bool Applied { get; set; }
    public string StateBase64 { get; set; } = "";
    public List<PluginParameter> Parameters { get; set; } = [];
}

/// <summary>Embeds a plugin's native editor in a child window.</summary>
public sealed class NativePluginEditorHost : HwndHost
{
    private const string Library = "ValvalinVst3.dll";
    /// <summary>
    /// Returns 0 on failure after writing a NUL-terminated UTF-8 message into error. The module
    /// path is passed as UTF-8.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern nint valvalin_vst_open([MarshalAs(UnmanagedType.LPUTF8Str)] string module, double rate, int block, double tempo, int instrument, byte[] error, int capacity);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void valvalin_vst_close(nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int valvalin_vst_editor_size(nint context, out int width, out int height);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int valvalin_vst_editor_attach(nint context, nint parent);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern void valvalin_vst_editor_detach(nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int valvalin_vst_parameters(nint context);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int valvalin_vst_parameter(nint context, int index, out uint id, byte[] name, int capacity, out double value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int valvalin_vst_set(nint context, uint id, double value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateWindowEx(int ex, string cls, string name, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);

    private nint context;
    private bool disposed;

    public NativePluginEditorHost(PluginJob job)
    {
        // Accepts a .vst3 path that is either a file or a bundle directory.
        if (!(job.Module.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase) && (File.Exists(job.Module) || Directory.Exists(job.Module)))) throw new InvalidDataException("Choose an installed VST3 plugin.");
        var error = new byte[2048];
        // Opens at a fixed 48000 Hz with 512-sample blocks. The instrument flag is 1 when the job
        // carries MIDI.
        context = valvalin_vst_open(job.Module, 48000, 512, job.Bpm, job.Midi is null ? 0 : 1, error, error.Length);
        if (context == 0) throw new InvalidOperationException(System.Text.Encoding.UTF8.GetString(error).TrimEnd('\0'));
        // A throwing constructor never reaches Dispose, so any later failure must close the native
        // context itself before rethrowing.
        try
        {
            PluginState.Load(context, job.StateBase64);
            // Saved values are reapplied after the state blob. A zero result aborts the whole
            // open.
            foreach (var parameter in job.Parameters) if (valvalin_vst_set(context, parameter.Key, parameter.Value) == 0) throw new InvalidOperationException("Plugin rejected its saved parameters.");
            if (valvalin_vst_editor_size(context, out int width, out int height) == 0) throw new InvalidOperationException("This plugin does not provide a Windows editor. Its generic parameter controls remain available.");
            // Sizing the host to the editor lets BuildWindowCore create a surface of exactly that
            // size.
            Width = width; Height = height;
        }
        catch { CloseNative(); throw; }
    }

    public string ReadState() => PluginState.Save(context);
    public List<PluginParameter> ReadParameters()
    {
        var result = new List<PluginParameter>();
        // The native count is queried again on each iteration and capped at 16384. Entries that
        // fail to read are skipped, and names are limited to 1024 bytes.
        for (int i = 0; i < Math.Min(16384, valvalin_vst_parameters(context)); i++)
        {
            var name = new byte[1024];
            if (valvalin_vst_parameter(context, i, out uint id, name, name.Length, out double value) != 0) result.Add(new(id, System.Text.Encoding.UTF8.GetString(name).TrimEnd('\0'), value));
        }
        return result;
    }

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        // 0x50000000 is WS_CHILD | WS_VISIBLE, so the STATIC window becomes a visible child of the
        // WPF parent.
        nint window = CreateWindowEx(0, "STATIC", "VALVALIN isolated plugin editor", unchecked((int)0x50000000u), 0, 0, (int)Width, (int)Height, parent.Handle, 0, 0, 0);
        if (window == 0) throw new InvalidOperationException("Plugin editor surface could not be created.");
        // On attach failure the window is destroyed and the plugin is closed, leaving this host
        // unusable.
        if (valvalin_vst_editor_attach(context, window) == 0) { DestroyWindow(window); CloseNative(); throw new InvalidOperationException("The plugin editor could not attach. Generic controls remain available."); }
        return new HandleRef(this, window);
    }
    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // The editor is detached before its parent window is destroyed.
        if (context != 0) valvalin_vst_editor_detach(context);
        DestroyWindow(hwnd.Handle); CloseNative();
    }
    /// <summary>
    /// Idempotent, so every failure and teardown path may call it safely.
    /// </summary>
    private void CloseNative() { if (disposed) return; disposed = true; if (context != 0) { valvalin_vst_close(context); context = 0; } }
    protected override void Dispose(bool disposing) { base.Dispose(disposing); CloseNative(); }
}
