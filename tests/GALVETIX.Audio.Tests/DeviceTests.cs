using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NAudio.CoreAudioApi;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	/// <summary>A stand-in endpoint folder (AUDIO_STANDIN_DIR): capture/Mic.wav holds the DTMF tones "12", render/Speaker.wav and render/Headset.wav receive.</summary>
	public sealed class DeviceFolder : IDisposable
	{
		/// <summary>
		/// Each fixture gets its own folder, so runs never share endpoint files.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "galvetix-devices-" + Guid.NewGuid().ToString("N"));

		public DeviceFolder()
		{
			Directory.CreateDirectory(Path.Combine(Root, "capture"));
			Directory.CreateDirectory(Path.Combine(Root, "render"));
			var dtmf = new List<byte>();
			// 16000 bytes is 0.5 s of silence at 16 kHz. It surrounds each tone, so the detector
			// sees two separate digits.
			dtmf.AddRange(new byte[16000]);
			foreach (char digit in "12")
			{
				var f = ToneGenerator.DTMFGetFrequences(digit);
				dtmf.AddRange(ToneGenerator.GenerateDualTone(f[0].Frequency, f[1].Frequency, 16000, 200, 50));
				dtmf.AddRange(new byte[16000]);
			}
			WriteWav(Path.Combine(Root, "capture", "Mic.wav"), 16000, 1, dtmf.ToArray());
			// The tests expect Speaker, which has no header, to render at 48000 Hz stereo. Headset
			// should render at the 16000 Hz mono its header gives.
			File.WriteAllBytes(Path.Combine(Root, "render", "Speaker.wav"), new byte[0]);
			WriteWav(Path.Combine(Root, "render", "Headset.wav"), 16000, 1, new byte[0]);
			// The variable must be set before InitDevices reads the endpoints.
			Environment.SetEnvironmentVariable("AUDIO_STANDIN_DIR", Root);
			AudioDeviceInfo.InitDevices();
		}

		public string Render(string name) => Path.Combine(Root, "render", name + ".wav");

		public static void WriteWav(string path, int rate, int channels, byte[] pcm)
		{
			using (var w = new BinaryWriter(File.Create(path)))
			{
				w.Write(0x46464952); w.Write(36 + pcm.Length); w.Write(0x45564157);
				w.Write(0x20746d66); w.Write(16); w.Write((short)1); w.Write((short)channels);
				w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
				w.Write(0x61746164); w.Write(pcm.Length); w.Write(pcm);
			}
		}

		/// <summary>Samples of a WAV file written by the stand-in (44-byte header), with its rate and channels.</summary>
		public static byte[] ReadWav(string path, out int rate, out int channels)
		{
			// The player keeps the render file open while it writes, so the file is opened with
			// read, write and delete sharing.
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				var all = new byte[fs.Length];
				fs.Read(all, 0, all.Length);
				channels = BitConverter.ToInt16(all, 22);
				rate = BitConverter.ToInt32(all, 24);
				// During writing, the data length in the header can exceed what is on disk, so it
				// is capped at the file length minus 44.
				return TestAudio.Slice(all, 44, Math.Min(BitConverter.ToInt32(all, 40), all.Length - 44));
			}
		}

		public static bool WaitFor(Func<bool> condition, int seconds = 30)
		{
			var sw = Stopwatch.StartNew();
			while (!condition())
			{
				// This returns false instead of throwing, so callers can assert with their own
				// message.
				if (sw.Elapsed.TotalSeconds > seconds)
				{
					return false;
				}
				Thread.Sleep(20);
			}
			return true;
		}

		public void Dispose()
		{
			// Deleting can fail while a device still holds a file, and that failure is ignored.
			Environment.SetEnvironmentVariable("AUDIO_STANDIN_DIR", null);
			try { Directory.Delete(Root, true); } catch { }
		}
	}

	public class DeviceTests : IClassFixture<DeviceFolder>
	{
		private readonly DeviceFolder m_folder;

		public DeviceTests(DeviceFolder folder)
		{
			m_folder = folder;
		}

		[Fact]
		public void ListsFindsAndNotices()
		{
			var players = AudioDeviceInfo.GetPlayers();
			// The default device name comes first, then the endpoints by name.
			Assert.Equal(new[] { AudioDeviceInfo.DefaultDeviceName, "Headset", "Speaker" }, players.Select(p => p.Name));
			Assert.Equal("Headset", AudioDeviceInfo.DefaultPlayer.Name);
			Assert.Equal(new[] { AudioDeviceInfo.DefaultDeviceName, "Mic" }, AudioDeviceInfo.GetRecorders().Select(p => p.Name));
			Assert.Equal("Mic", AudioDeviceInfo.DefaultRecorder.Name);
			Assert.Equal(AudioDeviceType.Output, AudioDeviceInfo.FindPlayer("Speaker").DeviceType);
			Assert.Equal(AudioDeviceType.Input, AudioDeviceInfo.FindRecorder("Mic").DeviceType);
			Assert.Null(AudioDeviceInfo.FindPlayer("Mic"));

			int changed = 0;
			EventHandler handler = (s, e) => Interlocked.Increment(ref changed);
			AudioDeviceInfo.DevicesChanged += handler;
			try
			{
				// The same name in another case must appear as a separate player, "Speaker (2)",
				// and must raise DevicesChanged.
				File.WriteAllBytes(Path.Combine(m_folder.Root, "render", "Speaker.WAV"), new byte[0]);
				Assert.True(DeviceFolder.WaitFor(() => changed > 0 && AudioDeviceInfo.FindPlayer("Speaker (2)") != null));
			}
			finally
			{
				AudioDeviceInfo.DevicesChanged -= handler;
				File.Delete(Path.Combine(m_folder.Root, "render", "Speaker.WAV"));
			}
			// Once the file is deleted, the extra player must disappear again.
			Assert.True(DeviceFolder.WaitFor(() => AudioDeviceInfo.FindPlayer("Speaker (2)") == null));
		}

		/// <summary>Writes to the open player; returns the render file's samples once their loud part is wantMs long.</summary>
		private byte[] Play(AudioPlayer player, string device, int wantMs, Action write, out int rate, out int channels)
		{
			Assert.True(DeviceFolder.WaitFor(() => player.IsOpen && !player.IsError), "open");
			// the device has started once it plays (silence): data written before that is dropped by WaveOutWasapi's start
			Assert.True(DeviceFolder.WaitFor(() => new FileInfo(m_folder.Render(device)).Length > 4096), "started");
			write();
			byte[] pcm = null;
			int r = 0, c = 0;
			Assert.True(DeviceFolder.WaitFor(() =>
			{
				pcm = DeviceFolder.ReadWav(m_folder.Render(device), out r, out c);
				// Loud bytes / 2 counts samples over all channels. For example, 48000 × 2 × 300 /
				// 1000 = 28800 samples, and 95 % of that is 27360. Multiplying before dividing
				// keeps the integer result exact.
				return c > 0 && Loud(pcm).Length / 2 >= r * c * wantMs / 1000 * 95 / 100;
			}), "loud bytes in render file: " + Loud(pcm).Length);
			player.Close();
			rate = r;
			channels = c;
			return pcm;
		}

		private static byte[] Channel(byte[] pcm, int channels, int index)
		{
			// The input length should be a multiple of 2 × channels.
			var ret = new byte[pcm.Length / channels];
			for (int i = 0; i < ret.Length / 2; i++)
			{
				ret[i * 2] = pcm[(i * channels + index) * 2];
				ret[i * 2 + 1] = pcm[(i * channels + index) * 2 + 1];
			}
			return ret;
		}

		/// <summary>The loud part of a signal (drops the silence the player plays around it).</summary>
		private static byte[] Loud(byte[] pcm)
		{
			var s = TestAudio.Samples(pcm);
			// A magnitude of 1000 separates the tone from the near-silence around it.
			int first = Array.FindIndex(s, x => Math.Abs(x) > 1000), last = Array.FindLastIndex(s, x => Math.Abs(x) > 1000);
			return first < 0 ? new byte[0] : TestAudio.Slice(pcm, first * 2, (last - first + 1) * 2);
		}

		[Fact]
		public void PlayerWritesPcmaIntoRenderFileAtDeviceRate()
		{
			var pcma = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC);
			var encoder = pcma.GetEncoder();
			var tone = encoder.Encode(TestAudio.Tone(1000, 8000, 300));
			var before = encoder.Encode(TestAudio.Tone(2000, 8000, 300));
			encoder.Release();
			using (var player = new AudioPlayer("Speaker"))
			{
				// The expected level range of 3000 to 5000 below assumes this volume.
				player.Volume = -50;
				// The 2000 Hz tone written before Open must not be heard: its level must stay
				// below 300.
				player.WriteMono(pcma, before);
				player.Open();
				// 5 writes of 480 bytes are five 60 ms A-law frames, 300 ms in all.
				var pcm = Play(player, "Speaker", 300, () => { for (int i = 0; i < 5; i++) player.WriteMono(pcma, TestAudio.Slice(tone, i * 480, 480)); }, out int rate, out int channels);

				Assert.Equal(48000, rate);
				Assert.Equal(2, channels);
				var left = Loud(Channel(pcm, 2, 0));
				Assert.InRange(TestAudio.Frequency(left, rate), 980, 1020);
				Assert.InRange(TestAudio.Level(left, 1000, rate), 3000, 5000);
				Assert.True(TestAudio.Level(left, 2000, rate) < 300);
				// Mono written to a stereo device must come out identically on both channels.
				Assert.Equal(left, Loud(Channel(pcm, 2, 1)));
			}
		}

		[Fact]
		public void PlayerStereoChannelAndOpus()
		{
			using (var player = new AudioPlayer("Speaker"))
			{
				player.Channel = AudioChannel.Right;
				player.Open();
				var pcm = Play(player, "Speaker", 300, () => player.WriteStereo(AudioCodecInfo.PCM16k, TestAudio.Tone(1000, 16000, 300), TestAudio.Tone(1500, 16000, 300)), out int rate, out int channels);
				// With Channel set to Right, the left channel is exact silence and the right
				// channel carries the tone written for the right.
				Assert.Equal(0, TestAudio.Rms(Channel(pcm, 2, 0)));
				Assert.InRange(TestAudio.Frequency(Loud(Channel(pcm, 2, 1)), rate), 1470, 1530);
			}

			var opus = AudioCodecInfo.OpusWb;
			var encoder = opus.GetEncoder();
			var packets = new List<byte[]>();
			for (int i = 0; i < 5; i++)
			{
				// Each packet is 60 ms of 16 kHz PCM: 960 samples, 1920 bytes.
				packets.Add(encoder.Encode(TestAudio.Slice(TestAudio.Tone(800, opus.SampleRate, 300), i * opus.GetPcmFrameSize(60), opus.GetPcmFrameSize(60))));
			}
			encoder.Release();
			using (var player = new AudioPlayer("Headset"))
			{
				player.Open();
				var pcm = Play(player, "Headset", 200, () => packets.ForEach(p => player.WriteMono(opus, p)), out int rate, out int channels);
				Assert.Equal(16000, rate);
				Assert.Equal(1, channels);
				Assert.InRange(TestAudio.Frequency(Loud(pcm), rate), 780, 820);
			}
		}

		[Fact]
		public void PlayerOnMissingDeviceIsError()
		{
			using (var player = new AudioPlayer("No Such Device"))
			{
				player.Open();
				Assert.True(DeviceFolder.WaitFor(() => player.IsError));
			}
		}

		private sealed class CountingFilter : Filters.IAudioFilter
		{
			public int Rate;
			public double Rms;

			public void Filter(int sampleRate, byte[] data)
			{
				Rate = sampleRate;
				Rms = Math.Max(Rms, TestAudio.Rms(data));
			}

			public void Reset()
			{
			}
		}

		[Fact]
		public void RecorderGivesDataAndDtmfFromCaptureFile()
		{
			var pcma = AudioCodecInfo.GetCodec(AudioCodecInfo.C_PCMA_CODEC);
			var data = new List<AudioDataEventArgs>();
			var digits = new List<char>();
			using (var recorder = new AudioRecorder(pcma, "Mic", true))
			{
				recorder.Data += (s, e) => { lock (data) data.Add(e); };
				recorder.DTMF += (s, e) => { lock (digits) digits.Add(e.Data); };
				recorder.Open();
				// Data and DTMF events arrive on another thread, hence the locks.
				Assert.True(DeviceFolder.WaitFor(() => { lock (digits) return digits.Count >= 2; }));
				recorder.Close();
			}
			Assert.Equal("12", new string(digits.ToArray()));
			lock (data)
			{
				Assert.True(data.Count > 10);
				for (int i = 1; i < data.Count; i++)
				{
					Assert.Same(pcma, data[i].Codec);
					Assert.Equal(data[i - 1].SeqNumber + 1, data[i].SeqNumber);
					// For A-law, one byte is one sample, so the timestamp grows by the data
					// length.
					Assert.Equal(data[i - 1].Timestamp + (uint)data[i].Data.Length, data[i].Timestamp);
				}
			}
		}

		[Fact]
		public void MutedRecorderGivesSilenceAfterItsFilter()
		{
			var filter = new CountingFilter();
			double loudest = 0;
			using (var recorder = new AudioRecorder(AudioCodecInfo.PCM16k, "Mic"))
			{
				recorder.Filter = filter;
				// Muting must not stop the filter: it still sees the tones (RMS above 1000), while
				// Data carries silence (RMS at most 1).
				recorder.Muted = true;
				recorder.Data += (s, e) => loudest = Math.Max(loudest, TestAudio.Rms(e.Data));
				recorder.Open();
				Assert.True(DeviceFolder.WaitFor(() => filter.Rms > 1000));
				recorder.Close();
			}
			Assert.Equal(16000, filter.Rate);
			Assert.True(loudest <= 1);
		}

		/// <summary>The WASAPI player (internal), made and initialized by reflection.</summary>
		private static IDisposable WasapiPlayer(string device)
		{
			// Passing true lets Activator use a non-public constructor.
			var player = (IDisposable)Activator.CreateInstance(typeof(AudioPlayer).Assembly.GetType("GALVETIX.Audio.WaveOut.WaveOutWasapi"), true);
			player.GetType().GetMethod("Init").Invoke(player, new object[] { device });
			return player;
		}

		private static AudioClient AudioClientOf(object device) => (AudioClient)device.GetType().GetField("m_audioClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);

		[Fact]
		public void WasapiDevicesDisposeTheirAudioClient()
		{
			var player = WasapiPlayer("Speaker");
			var playerClient = AudioClientOf(player);
			player.GetType().GetMethod("Open").Invoke(player, null);
			// Playback must have started before Dispose is tested.
			Assert.True(DeviceFolder.WaitFor(() => new FileInfo(m_folder.Render("Speaker")).Length > 4096), "playing");
			var recorder = new WaveIn.WaveInWasapi();
			recorder.Init("Mic");
			var recorderClient = AudioClientOf(recorder);
			recorder.Open();
			Assert.True(DeviceFolder.WaitFor(() => recorder.SamplesAvailable), "recording");
			player.Dispose();
			recorder.Dispose();
			// Both clients must be disposed together with their device, so any use of them
			// afterwards throws.
			Assert.Throws<ObjectDisposedException>(() => playerClient.CurrentPadding);
			Assert.Throws<ObjectDisposedException>(() => recorderClient.CurrentPadding);
		}

		[Fact]
		public void WasapiInitAgainOnMissingDeviceIsNotFound()
		{
			using (var player = WasapiPlayer("Speaker"))
			using (var recorder = new WaveIn.WaveInWasapi())
			{
				recorder.Init("Mic");
				// Invoke wraps the exception in TargetInvocationException, so the inner message is
				// checked. Init is called again on a device that is already initialised.
				var e = Assert.Throws<TargetInvocationException>(() => player.GetType().GetMethod("Init").Invoke(player, new object[] { "No Such Device" }));
				Assert.EndsWith("Not found", e.InnerException.Message);
				Assert.EndsWith("Not found", Assert.Throws<Exception>(() => recorder.Init("No Such Device")).Message);
			}
		}

		[Fact]
		public void SystemVolumeRoundTrip()
		{
			var speaker = AudioDeviceInfo.FindPlayer("Speaker");
			try
			{
				AudioSysVolume.SetVolume(speaker, 40);
				Assert.Equal(40, AudioSysVolume.GetVolume(speaker));
				AudioSysVolume.SetVolume(speaker, 150);
				// Volume is capped at 100. Setting the default device sets Headset, the default
				// player, and -50 reads back unchanged.
				Assert.Equal(100, AudioSysVolume.GetVolume(speaker));
				AudioSysVolume.SetVolume(AudioDeviceInfo.FindPlayer(AudioDeviceInfo.DefaultDeviceName), -50);
				Assert.Equal(-50, AudioSysVolume.GetVolume(AudioDeviceInfo.FindPlayer("Headset")));
			}
			finally
			{
				// The fixture is shared, so both volumes are restored for the other tests.
				AudioSysVolume.SetVolume(speaker, 100);
				AudioSysVolume.SetVolume(AudioDeviceInfo.FindPlayer("Headset"), 100);
			}
		}
	}
}
