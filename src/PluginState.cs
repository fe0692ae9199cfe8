/*
 * Moves a native plugin's saved state to and from a base64 string through two exported calls of
 * ValvalinVst3.dll. Save asks the library for the size with a null buffer, then fills a buffer of
 * exactly that size; Load runs Validate before passing the decoded bytes to the library. An empty
 * string stands for no state on both sides.
 */
using System.Runtime.InteropServices;

namespace Valvalin;

public static class PluginState
{
    const int Limit = 16777228;

    [DllImport("ValvalinVst3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int valvalin_vst_save_state(IntPtr context, byte[]? output, int capacity);
    [DllImport("ValvalinVst3.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern int valvalin_vst_load_state(IntPtr context, byte[] input, int size);

    public static void Validate(string state)
    {
        // The string length is capped before decoding, so an oversized snapshot is refused without
        // allocating its bytes; a null state also lands here.
        if (state == null || state.Length > 22369645L)
            throw new InvalidDataException("Plugin snapshot is too large.");
        if (state.Length == 0) return;
        byte[] data;
        try { data = Convert.FromBase64String(state); }
        catch (FormatException) { throw new InvalidDataException("Plugin snapshot is invalid."); }
        if (data.Length < 12 || data.Length > Limit)
            throw new InvalidDataException("Plugin snapshot has invalid size.");
    }
    public static void Load(IntPtr context, string state)
    {
        Validate(state);
        // Validate also returns early on an empty string, so this check keeps Load from passing
        // zero bytes to the library.
        if (state.Length == 0) return;
        var data = Convert.FromBase64String(state);
        if (valvalin_vst_load_state(context, data, data.Length) == 0)
            throw new InvalidDataException("Plugin could not restore its saved sound.");
    }
    public static string Save(IntPtr context)
    {
        var needed = valvalin_vst_save_state(context, null, 0);
        if (needed <= 0) return "";
        if (needed > Limit) throw new InvalidDataException("Plugin snapshot is too large.");
        var data = new byte[needed];
        // A count other than the first call's size means the state changed between the two calls,
        // so the snapshot is refused rather than returned cut short.
        if (valvalin_vst_save_state(context, data, needed) != needed)
            throw new InvalidOperationException("Plugin could not save a stable snapshot.");
        return Convert.ToBase64String(data);
    }
}
