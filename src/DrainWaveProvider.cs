using NAudio.Wave;

namespace Valvalin;

/// <summary>Outputs finite already-rendered audio. Until completed, underruns are
/// padded with silence; once completed, only the remaining audio is returned.</summary>
public sealed class DrainWaveProvider : IWaveProvider
{
    private readonly BufferedWaveProvider buffer;
    private volatile bool completed;

    public DrainWaveProvider(BufferedWaveProvider buffer)
    {
        this.buffer = buffer;
        // Reads return only what is buffered, so this class decides when to pad with silence.
        buffer.ReadFully = false;
    }

    public WaveFormat WaveFormat => buffer.WaveFormat;
    public void Complete() => completed = true;
    public int Read(byte[] destination, int offset, int count)
    {
        int supplied = buffer.Read(destination, offset, count);
        // Before completion a short read is filled with silence and reported full, keeping
        // playback running; afterwards the short count signals the end.
        if (supplied < count && !completed) { Array.Clear(destination, offset + supplied, count - supplied); return count; }
        return supplied;
    }
}
