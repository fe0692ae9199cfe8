/*
 * Runs the two model-backed jobs against files the tests plant themselves. The song coach must
 * return a draft built from the prompt and context, without the runner's framing text, and must
 * fail on a broken reply or a missing model. Stem separation with identity ONNX models must give
 * four stems that sum back to the mix.
 */
using System.Text;
using Valvalin;
using Xunit;

/// <summary>The song coach through the stand-in model runner, and stem separation through ONNX Runtime.</summary>
public class ModelJobTests
{
    [Fact]
    public async Task SongCoachDraftsThroughTheLocalModel()
    {
        string model = Path.Combine(LocalSongCoach.Folder, "qwen.gguf"), runner = Path.Combine(LocalSongCoach.Folder, "llama-cli.exe");
        File.WriteAllText(model, "");
        string draft = await LocalSongCoach.DraftAsync("Draft a chorus about city lights.", "Song: Night; 120 BPM", CancellationToken.None);
        Assert.Contains("Draft a chorus about city lights.", draft);
        Assert.Contains("Song: Night; 120 BPM", draft);
        // Both the fence marker and the runner's exit chatter must be stripped from the draft.
        Assert.DoesNotContain("VALVALIN_INPUT_END", draft);
        Assert.DoesNotContain("Exiting", draft);

        byte[] standIn = File.ReadAllBytes(runner);
        try
        {
            File.WriteAllText(runner, "#!/bin/sh\necho 'a reply that never repeats the fence'\n");
            // A reply that never repeats the fence counts as a failure; the finally block writes
            // the saved runner bytes back so later tests see the original runner.
            await Assert.ThrowsAsync<IOException>(() => LocalSongCoach.DraftAsync("Chorus idea", "", CancellationToken.None));
        }
        finally { File.WriteAllBytes(runner, standIn); }
        File.Delete(model);
        var missing = await Assert.ThrowsAsync<IOException>(() => LocalSongCoach.DraftAsync("Chorus idea", "", CancellationToken.None));
        Assert.Contains("missing", missing.Message);
    }

    [Fact]
    public void StemsSumBackToTheInputAndAMissingModelIsRefused()
    {
        Directory.CreateDirectory(StemSeparation.Models);
        foreach (string name in StemSeparation.Names) File.WriteAllBytes(Path.Combine(StemSeparation.Models, name + ".onnx"), IdentityModel());
        string folder = TestAudio.Folder();
        float[] mix = TestAudio.Sine(220, 44100, .2, 44100).Zip(TestAudio.Sine(2500, 44100, .1, 44100), (a, b) => a + b).ToArray();
        string file = Path.Combine(folder, "mix.wav"); new ClipAudio(mix, 44100, 1).Write(file);
        var track = new AudioTrack { File = file }; AudioFiles.Inspect(track);

        var stems = StemSeparation.Separate(track, folder).Select(f => ClipAudio.Load(new AudioTrack { File = f, SourceOut = 1 }, 600)).ToList();
        Assert.Equal(4, stems.Count);
        Assert.All(stems, s => Assert.Equal(44100, s.Frames));
        // Samples[i * 2] reads the first of two interleaved channels; at every 97th frame the four
        // stems must add back to the mix within four decimals.
        for (int i = 0; i < mix.Length; i += 97)
            Assert.Equal(mix[i], stems.Sum(s => s.Samples[i * 2]), 4);

        File.Delete(Path.Combine(StemSeparation.Models, "bass.onnx"));
        Assert.Throws<FileNotFoundException>(() => StemSeparation.Separate(track, folder));
    }

    /// <summary>An ONNX graph of one Identity node: every stem mask equals the input magnitude.</summary>
    static byte[] IdentityModel()
    {
        // Protocol Buffers encoding: the tag is the field number shifted left three bits with wire
        // type 2 for length-delimited data, followed by the length as a varint and then the bytes;
        // Number uses wire type 0 with a varint value.
        static byte[] Field(int number, byte[] value) => [.. Varint((ulong)(number << 3 | 2)), .. Varint((ulong)value.Length), .. value];
        static byte[] Number(int number, ulong value) => [.. Varint((ulong)(number << 3)), .. Varint(value)];
        static byte[] Text(int number, string value) => Field(number, Encoding.UTF8.GetBytes(value));
        // Seven bits per byte, lowest first, with the high bit set while more bytes follow: 300
        // becomes 0xAC, 0x02.
        static byte[] Varint(ulong value) { var bytes = new List<byte>(); do { byte b = (byte)(value & 0x7F); value >>= 7; bytes.Add(value != 0 ? (byte)(b | 0x80) : b); } while (value != 0); return [.. bytes]; }
        byte[] FloatValue(string name) => [.. Text(1, name), .. Field(2, Field(1, Number(1, 1)))];
        byte[] graph = [.. Field(1, [.. Text(1, "magnitude"), .. Text(2, "mask"), .. Text(4, "Identity")]), .. Text(2, "stem"), .. Field(11, FloatValue("magnitude")), .. Field(12, FloatValue("mask"))];
        return [.. Number(1, 7), .. Field(7, graph), .. Field(8, Number(2, 13))];
    }
}
