/*
 * Records one ASIO input channel to a mono 32-bit float WAV file at 48 kHz while the driver plays
 * a stereo mix of the session, which SessionMixer renders. The driver callback puts each input
 * buffer on a bounded disk queue. A task drains that queue into the file and journal checkpoints,
 * and a 16-bit copy goes to a small drop-oldest queue for level analysis and optional live
 * monitoring. A backing task pulls mixer blocks into a half-second playback buffer, and StartAsync
 * starts the driver only once that buffer holds audio or the mix has ended. SessionMixer sums
 * clips through track effects, gain, pan, sends and buses, then master effects and an optional
 * latency-compensated master plugin chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Valvalin;

/// <summary>
/// Construct, call StartAsync once, then StopAsync to finish the file and surface errors. Dispose
/// alone stops the driver and closes the queues without waiting for the writer task.
/// </summary>
public sealed class AsioRecordingSession : IDisposable
{
	private readonly AsioOut driver;
	/// <summary>
	/// The default full mode is Wait, so TryWrite from the callback returns false once 128 blocks
	/// are queued, and the take ends instead of the audio thread blocking.
	/// </summary>
	private readonly Channel<byte[]> disk = Channel.CreateBounded<byte[]>(128);
	/// <summary>
	/// Keeps only the four newest analysis blocks and drops older ones, so analysis never holds
	/// back capture.
	/// </summary>
	private readonly Channel<byte[]> analysis = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
	private readonly Task diskTask, analysisTask, backingTask;
	private readonly CancellationTokenSource cancellation = new();
	/// <summary>
	/// Half a second of stereo float backing audio. ReadFully makes the driver read silence
	/// whenever it runs dry, including after the mix ends.
	/// </summary>
	private readonly BufferedWaveProvider backing = new(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)) { BufferDuration = TimeSpan.FromSeconds(0.5), ReadFully = true };
	/// <summary>
	/// Set by the backing task when it first has more than 0.10 s buffered or when the mix runs
	/// out.
	/// </summary>
	private readonly TaskCompletionSource ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly LiveInputMonitor monitor;
	private readonly Func<bool> detailed;
	/// <summary>
	/// Count of captured mono samples, so dividing by 48000 gives Seconds. The driver callback
	/// updates it with Interlocked.
	/// </summary>
	private long frames;
	private bool disposed;
	/// <summary>
	/// Set by every stop and failure path; once it is set, the callback discards further input.
	/// </summary>
	private volatile bool ended;
	private volatile string error;
	private volatile float peak;
	public string MonitorStatus => monitor?.Error;
	public bool Ended => ended;
	public string Error => error;
	public double Seconds => Interlocked.Read(ref frames) / 48000.0;
	public float Peak => peak;
	public InputHealth Health { get; private set; } = InputHealth.Empty;
	public AsioRecordingSession(string name, int inputChannel, Session session, double seek, string file, bool monitoring, PitchSettings tuning, Func<bool> detailed, TrackEffects rack = null, LivePluginSettings plugins = null)
	{
		this.detailed = detailed;
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		// InputChannelOffset picks which hardware input becomes the single recorded channel.
		driver = new AsioOut(name) { InputChannelOffset = inputChannel };
		WaveFileWriter retained = null;
		try {
			if (monitoring)
				monitor = new LiveInputMonitor(-1, tuning, true, rack, plugins);
			ISampleProvider backingOut = backing.ToSampleProvider();
			if (monitor != null)
				backingOut = new MixingSampleProvider(new[] { backingOut, monitor.Stream }) { ReadFully = true };
			driver.InitRecordAndPlayback(new SampleToWaveProvider(backingOut), 1, 48000);
			// Sized to one driver buffer; the callback ends the take if the driver later reports a
			// different size.
			var capture = new float[driver.FramesPerBuffer];
			retained = new WaveFileWriter(file, WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
			var journal = new RecordingJournal(file, 48000, 1, 32, true);
			var samples = retained;
			diskTask = Task.Run(async () => {
				long bytesWritten = 0;
				try {
					// The loop ends when StopAsync or Dispose completes the writer side. Leaving
					// the using block closes the WAV file before the journal is finished with the
					// total byte count.
					using (samples)
						await foreach (byte[] block in disk.Reader.ReadAllAsync()) {
							samples.Write(block, 0, block.Length);
							bytesWritten += block.Length;
							journal.Checkpoint(bytesWritten);
						}
					journal.Finish(bytesWritten);
				} catch (Exception exception) {
					error = "ASIO disk writer failed: " + exception.Message;
					ended = true;
				}
			});
			var analyzer = new CaptureAnalyzer();
			analysisTask = Task.Run(async () => {
				// An exception while analyzing one block is ignored, and Health keeps its previous
				// value.
				await foreach (byte[] block in analysis.Reader.ReadAllAsync())
					try {
						Health = analyzer.Analyze(block, 48000, this.detailed());
					} catch {
					}
			});
			backingTask = Task.Run(async () => {
				try {
					using var mixer = new SessionMixer(session, seek);
					var floats = new float[2048];
					var bytes = new byte[floats.Length * 4];
					while (!cancellation.IsCancellationRequested)
						if (backing.BufferedDuration.TotalSeconds > 0.10) {
							ready.TrySetResult();
							await Task.Delay(2, cancellation.Token);
						} else {
							int count = mixer.Read(floats, 0, floats.Length);
							// Zero means the mixer has delivered everything up to the session end.
							// Ready is still set so recording can start, and playback then
							// continues as silence.
							if (count == 0) {
								ready.TrySetResult();
								return;
							}
							peak = mixer.Peak;
							Buffer.BlockCopy(floats, 0, bytes, 0, count * 4);
							backing.AddSamples(bytes, 0, count * 4);
						}
				} catch (OperationCanceledException) {
					// Cancellation comes from the delay during stop. Cancelling ready makes a
					// pending StartAsync fail instead of waiting out its ten seconds.
					ready.TrySetCanceled();
				} catch (Exception exception) {
					error = "ASIO backing playback failed: " + exception.Message;
					ended = true;
					ready.TrySetException(exception);
				}
			});
			driver.AudioAvailable += (_, args) => {
				if (ended)
					return;
				// SamplesPerBuffer is per channel; with one recorded channel it equals the
				// interleaved sample count.
				if (capture.Length != args.SamplesPerBuffer) {
					error = "ASIO buffer size changed. Take retained; restart recording.";
					ended = true;
					return;
				}
				args.GetAsInterleavedSamples(capture);
				var selected = capture;
				// A new array for each buffer, because the block is handed to the disk task and
				// must not be overwritten by the next callback.
				byte[] wide = new byte[selected.Length * 4];
				Buffer.BlockCopy(selected, 0, wide, 0, wide.Length);
				Interlocked.Add(ref frames, selected.Length);
				if (!disk.Writer.TryWrite(wide)) {
					error = "ASIO recording stopped: disk writer could not keep up. Original take retained.";
					ended = true;
					return;
				}
				// A 16-bit little-endian PCM copy for analysis and the monitor. Non-finite samples
				// become 0, and others are clamped to -1..1 and scaled by 32767. For example, 0.25
				// gives 8191.75, which rounds to 8192 and is stored as bytes 0x00, 0x20.
				byte[] copy = new byte[selected.Length * 2];
				for (int i = 0; i < selected.Length; i++) {
					short value = (short)Math.Round(Math.Clamp(float.IsFinite(selected[i]) ? selected[i] : 0, -1, 1) * 32767);
					copy[i * 2] = (byte)value;
					copy[i * 2 + 1] = (byte)(value >> 8);
				}
				// Cannot fail for lack of room, since this queue drops its oldest block instead.
				analysis.Writer.TryWrite(copy);
				monitor?.Enqueue(copy);
			};
			// Also fires for StopAsync's own stop; only an exception records an error.
			driver.PlaybackStopped += (_, args) => {
				if (args.Exception != null)
					error = "ASIO driver stopped: " + args.Exception.Message;
				ended = true;
			};
			driver.DriverResetRequest += (_, _) => {
				error = "ASIO driver requested a reset. Take retained; restart recording after checking the interface.";
				ended = true;
			};
		} catch {
			retained?.Dispose();
			disk.Writer.TryComplete();
			analysis.Writer.TryComplete();
			cancellation.Cancel();
			monitor?.Dispose();
			driver.Dispose();
			throw;
		}
	}
	public async Task StartAsync()
	{
		// Throws TimeoutException if the backing buffer is not ready within ten seconds; the
		// driver is then never started.
		await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
		driver.Play();
	}
	/// <summary>
	/// Stopping the driver first ends the callbacks. Completing the queues then lets the disk and
	/// analysis loops drain and exit, and cancelling ends the backing loop. The wait is capped at
	/// ten seconds, and the finally block runs even on timeout. Any recorded error, including one
	/// set in the callback, is thrown as IOException after cleanup.
	/// </summary>
	public async Task StopAsync()
	{
		if (disposed)
			return;
		try {
			driver.Stop();
		} catch (Exception exception) {
			if (error == null)
				error = "ASIO stop failed: " + exception.Message;
		}
		ended = true;
		disk.Writer.TryComplete();
		analysis.Writer.TryComplete();
		cancellation.Cancel();
		try {
			await Task.WhenAll(diskTask, analysisTask).WaitAsync(TimeSpan.FromSeconds(10));
			try {
				await backingTask;
			} catch (OperationCanceledException) {
			}
			if (monitor != null)
				await monitor.FinishAsync();
		} finally {
			monitor?.Dispose();
			try {
				driver.Dispose();
			} catch (Exception exception) {
				if (error == null)
					error = "ASIO driver cleanup failed: " + exception.Message;
			}
			disposed = true;
			cancellation.Dispose();
		}
		if (error != null)
			throw new IOException(error);
	}
	/// <summary>
	/// Does not await the worker tasks or the WAV writer. After this, StopAsync returns at once.
	/// </summary>
	public void Dispose()
	{
		if (disposed)
			return;
		ended = true;
		driver.Stop();
		driver.Dispose();
		disk.Writer.TryComplete();
		analysis.Writer.TryComplete();
		cancellation.Cancel();
		monitor?.Dispose();
		disposed = true;
	}
}

/// <summary>
/// Renders the session from a seek point in internal blocks of 512 frames and hands them out in
/// whatever sizes Read asks for. frame counts dry frames rendered and delivered counts frames
/// returned; they differ by the plugin latency dropped at the start.
/// </summary>
public sealed class SessionMixer : ISampleProvider, IDisposable
{
	private readonly AudioTrack[] tracks;
	private readonly List<Voice> voices = new();
	private readonly Dictionary<string, BusVoice> buses = new Dictionary<string, BusVoice>();
	private readonly Dictionary<string, float[]> keys = new Dictionary<string, float[]>();
	private readonly EffectsProcessor master;
	private readonly LivePluginChain plugins;
	private readonly string masterKey;
	private long frame, end, delivered;
	/// <summary>
	/// Each buffer holds 1024 floats, which is 512 stereo frames, the internal block size.
	/// </summary>
	private readonly float[] scratch = new float[1024];
	private readonly float[] block = new float[1024];
	private readonly float[] sidechain = new float[1024];
	/// <summary>
	/// The frames of the processed block not yet returned, and the read position within it, carried
	/// between Read calls.
	/// </summary>
	private int available;
	private int at;
	/// <summary>
	/// Frames of plugin output still to drop to cancel the master chain's latency.
	/// </summary>
	private int skip;
	private bool prepared;
	public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
	public float Peak { get; private set; }
	public SessionMixer(Session session, double seek = 0, bool applyPlugins = true)
	{
		MixRouting.Validate(session);
		// Each track with an active take and active clip plugins counts as one chain; a
		// seventeenth chain throws.
		if (session.Tracks.Count(t => t.TakeActive && t.Plugins.Active) > 16)
			throw new InvalidOperationException("Use up to sixteen active clip insert chains. Render/freeze others first.");
		tracks = session.Tracks.ToArray();
		// Converts the seek from seconds to frames, so 1.5 s becomes 72000.
		frame = (long)Math.Round(seek * 48000);
		delivered = frame;
		end = (long)Math.Round(session.Duration * 48000);
		master = new EffectsProcessor(session.MasterEffects);
		masterKey = session.MasterSidechainLane;
		foreach (MixBus bus in session.Buses)
			buses.Add(bus.Id, new BusVoice(bus));
		// One key buffer for each distinct non-empty sidechain lane named by a bus or the master.
		// A track feeds a buffer when its LaneKey matches.
		foreach (string key in session.Buses.Select(b => b.SidechainLane).Append(masterKey).Where(l => l != "").Distinct())
			keys[key] = new float[1024];
		try {
			foreach (AudioTrack track in tracks.Where(t => t.TakeActive))
				voices.Add(new Voice(track, seek, session));
			if (applyPlugins && session.MasterPlugins.Active) {
				LivePluginSettings settings = session.MasterPlugins.Copy();
				settings.Bpm = session.Bpm;
				settings.StartSeconds = seek;
				settings.TempoMap = session.TempoMap.ToList();
				plugins = new LivePluginChain(settings, true);
			}
		} catch {
			Dispose();
			throw;
		}
	}
	/// <summary>
	/// Renders up to frames stereo frames, starting at frame and never past end, into block, then
	/// advances frame. Buses and keys are cleared first, so a zero return still leaves silence.
	/// </summary>
	private int ReadDry(int frames)
	{
		frames = (int)Math.Min(frames, Math.Max(0, end - frame));
		Array.Clear(block, 0, block.Length);
		Array.Clear(sidechain, 0, sidechain.Length);
		foreach (var bus in buses.Values)
			Array.Clear(bus.Samples, 0, bus.Samples.Length);
		foreach (float[] key in keys.Values)
			Array.Clear(key, 0, key.Length);
		if (frames == 0)
			return 0;
		bool anySolo = tracks.Any(t => t.Solo && t.TakeActive);
		foreach (var voice in voices) {
			// Overlap of this block with the clip including its tail. For example, a clip ending
			// at frame 1500 read in the block 1024..1536 gives from 1024, to 1500 and length 952
			// floats at offset 0.
			long from = Math.Max(frame, voice.Start), to = Math.Min(frame + frames, voice.End);
			int length = (int)Math.Max(0, to - from) * 2;
			if (length == 0)
				continue;
			int offset = (int)(from - frame) * 2;
			AudioTrack track = voice.Track;
			// Floats before SourceEnd. Past that point, a clip without inserts reads as silence,
			// while an insert chain is read for the full length so its tail can ring out.
			int sourceLength = (int)Math.Min(length, Math.Max(0, voice.SourceEnd - from) * 2);
			int count = voice.Insert != null ? voice.Provider.Read(scratch, 0, length) : sourceLength > 0 ? voice.Provider.Read(scratch, 0, sourceLength) : 0;
			if (count < length)
				Array.Clear(scratch, count, length - count);
			bool muted = track.Mute || (anySolo && !track.Solo);
			float[] output = track.OutputBus == "" ? block : buses[track.OutputBus].Samples;
			for (int index = 0; index < length; index += 2) {
				float left = scratch[index], right = scratch[index + 1];
				double time = from + index / 2;
				double fadeFrames = track.FadeSeconds * 48000;
				// Fades linearly in from Start and out toward SourceEnd. With 0.01 s fades (480
				// frames), a sample 240 frames into the clip gets 0.5.
				float shape = (float)(fadeFrames <= 0 ? 1 : Math.Clamp(Math.Min(time - voice.Start, voice.SourceEnd - time) / fadeFrames, 0, 1));
				// Clips with an insert chain skip the fade and the native track effects here.
				if (voice.Insert == null) {
					left *= shape;
					right *= shape;
					voice.Effects.Process(ref left, ref right);
				}
				double local = (time - voice.Start) / 48000;
				// Automation is evaluated in seconds from the clip start; muting forces the gain
				// to zero.
				float gain = muted ? 0 : (float)Automation.ValueAt(track.GainAutomation, local, track.Gain);
				float pan = (float)Automation.ValueAt(track.PanAutomation, local, track.Pan);
				// Pan only attenuates the far side: pan 0.5 leaves the right channel at full gain
				// and halves the left.
				float trackLeft = left * gain * (pan <= 0 ? 1 : 1 - pan), trackRight = right * gain * (pan >= 0 ? 1 : 1 + pan);
				int position = offset + index;
				output[position] += trackLeft;
				output[position + 1] += trackRight;
				if (keys.TryGetValue(track.LaneKey, out float[] key)) {
					key[position] += trackLeft;
					key[position + 1] += trackRight;
				}
				foreach (BusSend send in track.Sends) {
					float[] busOutput = buses[send.BusId].Samples;
					// Pre-fader sends take the signal after fade and track effects but before gain
					// and pan. A muted track sends its zeroed post-fader signal instead, so muting
					// also silences its sends.
					busOutput[position] += (send.PreFader && !muted ? left : trackLeft) * send.Gain;
					busOutput[position + 1] += (send.PreFader && !muted ? right : trackRight) * send.Gain;
				}
			}
		}
		// Each bus is ducked by its key, run through its effects, scaled by bus gain and summed
		// only into the main block, never into other buses or keys.
		foreach (var bus in buses.Values) {
			float[] key = bus.Settings.SidechainLane != "" ? keys[bus.Settings.SidechainLane] : null;
			for (int index = 0; index < frames * 2; index += 2) {
				float left = bus.Samples[index], right = bus.Samples[index + 1];
				if (key != null)
					bus.Ducker.Process(ref left, ref right, key[index], key[index + 1]);
				bus.Effects.Process(ref left, ref right);
				block[index] += left * bus.Settings.Gain;
				block[index + 1] += right * bus.Settings.Gain;
			}
		}
		for (int index = 0; index < frames * 2; index += 2) {
			float left = block[index], right = block[index + 1];
			master.Process(ref left, ref right);
			block[index] = left;
			block[index + 1] = right;
		}
		// Copies the master key out as the plugin chain's sidechain input.
		if (masterKey != "")
			Array.Copy(keys[masterKey], sidechain, frames * 2);
		frame += frames;
		return frames;
	}
	/// <summary>
	/// Rewinds every voice and both counters to seek and discards the staged block. The plugin
	/// chain is not prepared again, and skip is set to zero.
	/// </summary>
	internal void ResetForLoop(double seek)
	{
		foreach (Voice voice in voices)
			voice.Reset(seek);
		frame = (long)Math.Round(seek * 48000);
		delivered = frame;
		available = at = skip = 0;
	}
	/// <summary>
	/// Returns dry frames plus the master key, bypassing the master plugin chain and latency
	/// handling. frames is capped at 512 because the buffers hold 512 stereo frames.
	/// </summary>
	internal int ReadRaw(float[] output, float[] key, int frames)
	{
		if (frames < 0 || frames > 512)
			throw new ArgumentOutOfRangeException(nameof(frames));
		int count = ReadDry(frames);
		Array.Copy(block, output, count * 2);
		Array.Copy(sidechain, key, count * 2);
		return count;
	}
	/// <summary>
	/// count and the return value are in floats. The first call prepares the plugins and loads
	/// their latency as frames to skip.
	/// </summary>
	public int Read(float[] output, int offset, int count)
	{
		if (offset < 0 || count < 0 || offset + count > output.Length || count % 2 != 0)
			throw new ArgumentException("Invalid mixer block.");
		if (!prepared) {
			plugins?.Prepare();
			skip = plugins?.LatencySamples ?? 0;
			prepared = true;
		}
		// Limited by delivered rather than frame, because frame runs ahead by the dropped latency.
		int frames = (int)Math.Min(count / 2, Math.Max(0, end - delivered));
		int written = 0;
		Peak = 0;
		while (written < frames) {
			if (available == 0) {
				int dryFrames = ReadDry(512);
				// Past the end, silence is still pushed through the plugins so that
				// latency-delayed audio comes out.
				if (dryFrames == 0) {
					Array.Clear(block);
					Array.Clear(sidechain);
					dryFrames = 512;
				}
				plugins?.Process(block, dryFrames, sidechain);
				at = 0;
				available = dryFrames;
				// With 700 frames of latency, the first block is dropped whole and the loop
				// continues. The second block loses 188 frames and is delivered from frame 188.
				int dropped = Math.Min(skip, available);
				skip -= dropped;
				at += dropped;
				available -= dropped;
				if (available == 0)
					continue;
			}
			int copy = Math.Min(available, frames - written);
			Array.Copy(block, at * 2, output, offset + written * 2, copy * 2);
			written += copy;
			at += copy;
			available -= copy;
		}
		delivered += written;
		for (int index = offset; index < offset + written * 2; index++)
			Peak = Math.Max(Peak, Math.Abs(output[index]));
		return written * 2;
	}
	/// <summary>
	/// The constructor also calls this after a failure, when only some voices exist.
	/// </summary>
	public void Dispose()
	{
		plugins?.Dispose();
		foreach (Voice voice in voices)
			voice.Dispose();
		voices.Clear();
	}
	/// <summary>
	/// One clip: its file converted to 48 kHz stereo, an optional insert chain, and its span in
	/// timeline frames.
	/// </summary>
	private sealed class Voice : IDisposable
	{
		private readonly Session session;
		public AudioTrack Track;
		public AudioFileReader Reader;
		public ISampleProvider Provider;
		public long Start, End, SourceEnd;
		public EffectsProcessor Effects;
		public TrackPluginProvider Insert;
		public Voice(AudioTrack t, double seek, Session project)
		{
			Track = t;
			session = project;
			Effects = new EffectsProcessor(t.Effects);
			Reader = new AudioFileReader(t.File);
			// Reading starts at SourceIn plus how far the seek is into the clip, capped at
			// SourceOut. A clip at 10 s with SourceIn 2 s and a seek of 13 s starts 5 s into the
			// file.
			Reader.CurrentTime = TimeSpan.FromSeconds(Math.Min(t.SourceOut, t.SourceIn + Math.Max(0, seek - t.Position)));
			ISampleProvider provider = Reader;
			if (provider.WaveFormat.Channels == 1)
				provider = new MonoToStereoSampleProvider(provider);
			// Anything still not stereo after mono upmixing, such as a six-channel file, is
			// rejected.
			if (provider.WaveFormat.Channels != 2) {
				Reader.Dispose();
				throw new InvalidDataException("Only mono and stereo files are supported.");
			}
			if (provider.WaveFormat.SampleRate != 48000)
				provider = new WdlResamplingSampleProvider(provider, 48000);
			Provider = provider;
			if (t.Plugins.Active)
				try {
					Insert = new TrackPluginProvider(t, provider, Math.Max(0, seek - t.Position), project);
					Provider = Insert;
				} catch {
					Reader.Dispose();
					throw;
				}
			Start = (long)Math.Round(t.Position * 48000);
			SourceEnd = Start + (long)Math.Round(t.Duration * 48000);
			// End extends past SourceEnd by the tail, where only insert chains produce sound.
			End = SourceEnd + (long)Math.Round(t.TailSeconds * 48000);
		}
		/// <summary>
		/// Rebuilds the conversion chain at the reader's new position and creates a fresh
		/// EffectsProcessor. The offset is clamped into the clip, so a seek before the clip starts
		/// reading at SourceIn.
		/// </summary>
		public void Reset(double seek)
		{
			double offset = Math.Clamp(seek - Track.Position, 0, Track.Duration);
			Reader.CurrentTime = TimeSpan.FromSeconds(Track.SourceIn + offset);
			ISampleProvider provider = Reader;
			if (provider.WaveFormat.Channels == 1)
				provider = new MonoToStereoSampleProvider(provider);
			if (provider.WaveFormat.SampleRate != 48000)
				provider = new WdlResamplingSampleProvider(provider, 48000);
			Effects = new EffectsProcessor(Track.Effects);
			if (Insert != null) {
				Insert.Reset(provider, offset);
				Provider = Insert;
			} else
				Provider = provider;
		}
		public void Dispose()
		{
			Insert?.Dispose();
			Reader.Dispose();
		}
	}
	private sealed class BusVoice
	{
		public MixBus Settings;
		public EffectsProcessor Effects;
		public SidechainDucker Ducker;
		public float[] Samples = new float[1024];
		public BusVoice(MixBus bus)
		{
			Settings = bus;
			TrackEffects rack = NativeRack.Copy(bus.Effects);
			// With a sidechain lane, the rack copy's Ratio is set to 1, and ducking comes from the
			// SidechainDucker built from the bus's unmodified effects.
			if (bus.SidechainLane != "")
				rack.Ratio = 1;
			Effects = new EffectsProcessor(rack);
			Ducker = new SidechainDucker(bus.Effects);
		}
	}
}
