using Valvalin;
using Xunit;

public class PluginChainTests
{
    static LivePluginSettings Chain(string module, bool enabled = true) => new() { Slots = [new LivePluginSlot { Module = module, Enabled = enabled, Parameters = new() { [0] = .5 } }] };

    [Fact]
    public void AWorkerThatFailsLeavesTheBlockDryAndReports()
    {
        string module = Directory.CreateDirectory(Path.Combine(TestAudio.Folder(), "Missing.vst3")).FullName;
        using var chain = new LivePluginChain(Chain(module), realtime: true);
        chain.Prepare();
        float[] original = Enumerable.Range(0, 1024).Select(i => (float)Math.Sin(i)).ToArray(), block = (float[])original.Clone();
        chain.Process(block, 512);
        Assert.NotNull(chain.Error);
        Assert.Equal(0, chain.LatencySamples);
        Assert.Equal(original, block);
    }

    [Fact]
    public void AnInvalidChainIsRefusedBeforeAnyWorkerStarts()
    {
        using var chain = new LivePluginChain(Chain("effect.dll"), realtime: false);
        chain.Prepare();
        Assert.Equal("Invalid live plugin module.", chain.Error);
    }

    [Fact]
    public async Task AFailedIsolatedJobBecomesAnException()
    {
        string folder = TestAudio.Folder();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => VstPlugins.RunIsolatedAsync(new PluginJob { Module = Path.Combine(folder, "Missing.vst3"), InspectOnly = true }, folder));
        Assert.NotEmpty(error.Message);
        Assert.Empty(Directory.GetFiles(folder, ".plugin-job-*"));
    }

    [Fact]
    public void DisabledPluginsLeaveTheMixDry()
    {
        string folder = TestAudio.Folder();
        var dry = new Session { Tracks = [TestAudio.Track(folder, TestAudio.Sine(330, 24000))], LoopEnd = .5 };
        var withPlugins = ProjectStore.Clone(dry);
        withPlugins.Tracks[0].Plugins = Chain("Insert.vst3", enabled: false);
        withPlugins.MasterPlugins = Chain("Master.vst3", enabled: false);
        Assert.Equal(TestAudio.Mix(dry), TestAudio.Mix(withPlugins));
        float[] Loop(Session session) { using var loop = new LoopingMixer(session, 0, looping: true); var buffer = new float[60000]; loop.Read(buffer, 0, buffer.Length); return buffer; }
        Assert.Equal(Loop(dry), Loop(withPlugins));
    }
}
