/*
 * Checks how plugin chains behave when no usable plugin exists: a failing worker, the worker's
 * pipe reply, early refusal of a bad module, a failed isolated job and disabled slots. Each test
 * builds its settings with the one-slot Chain helper and checks either the error text or that the
 * audio comes through unchanged.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Valvalin;
using Xunit;

public class PluginChainTests
{
    /// <summary>
    /// Builds one slot with parameter 0 set to 0.5, so every test uses the same shape of chain.
    /// </summary>
    static LivePluginSettings Chain(string module, bool enabled = true) => new() { Slots = [new LivePluginSlot { Module = module, Enabled = enabled, Parameters = new() { [0] = .5 } }] };

    [Fact]
    public void AWorkerThatFailsLeavesTheBlockDryAndReports()
    {
        // This empty folder is named like a plugin bundle, so the path exists but holds nothing
        // loadable.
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
    public void TheChainWorkerAnswersARequestItCannotServeWithItsReason()
    {
        string name = "valvalin-test-" + Guid.NewGuid().ToString("N");
        using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var worker = Task.Run(() => LivePluginWorker.Run(name));
        pipe.WaitForConnection();
        var request = new MemoryStream();
        using (var writer = new BinaryWriter(request, Encoding.UTF8, true))
        { writer.Write(0); writer.Write((byte)1); writer.Write(JsonSerializer.Serialize(Chain(Path.Combine(TestAudio.Folder(), "Missing.vst3")))); writer.Write(120.0); writer.Seek(0, SeekOrigin.Begin); writer.Write((int)request.Length - 4); }
        pipe.Write(request.ToArray());
        var reply = new BinaryReader(pipe, Encoding.UTF8, true);
        reply.ReadInt32();
        Assert.False(reply.ReadBoolean());
        Assert.Equal("Choose an installed VST3 plugin.", reply.ReadString());
        // Disconnecting ends the session so Run can return, and the wait fails the test if the
        // worker has not exited within 5 seconds.
        pipe.Disconnect();
        Assert.True(worker.Wait(5000));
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
        // The failed job must leave no .plugin-job-* files behind in the folder.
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
        // LoopingMixer with looping on is a second render path, so it is compared as well as the
        // offline mix.
        float[] Loop(Session session) { using var loop = new LoopingMixer(session, 0, looping: true); var buffer = new float[60000]; loop.Read(buffer, 0, buffer.Length); return buffer; }
        Assert.Equal(Loop(dry), Loop(withPlugins));
    }
}
