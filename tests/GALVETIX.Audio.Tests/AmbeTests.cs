using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GALVETIX.Audio.Dspini;
using GALVETIX.Audio.DvsiDongle;
using GALVETIX.Audio.Filters;
using Xunit;

namespace GALVETIX.Audio.Tests
{
	/// <summary>
	/// AMBE (DSPINI, AudioSes, DVSI dongle), DSPINI AGC and NCSE, on the stand-ins in stubs/Dspini, stubs/AudioSes,
	/// stubs/DvsiDongle (the test build puts AudioSes32.dll in AudioSes/ and the dongle beside the tests).
	/// </summary>
	public class AmbeTests
	{
		private const int ToneHz = 1000;
		private const int SegmentBytes = 3200;	// 200 ms at 8 kHz

		/// <summary>Spoken-like: three times 200 ms of tone and 200 ms of silence.</summary>
		private static byte[] Speech()
		{
			// Segments 0, 2 and 4 get the tone, and 1, 3 and 5 stay zero. That is 6 x 3200 = 19200
			// bytes, or 60 frames of 320 bytes, hence the 60 * 7 coded bytes the tests expect.
			var ret = new byte[6 * SegmentBytes];
			var tone = TestAudio.Tone(ToneHz, 8000, 200);
			for (int seg = 0; seg < 6; seg += 2)
			{
				Buffer.BlockCopy(tone, 0, ret, seg * SegmentBytes, SegmentBytes);
			}
			return ret;
		}

		/// <summary>
		/// Null when the middle frames of each tone segment hold the tone and those of each pause are quiet
		/// (at least four of six frames each), else what is wrong.
		/// </summary>
		private static string ToneAndPausesFailure(string path, byte[] pcm, double pauseRms)
		{
			if (pcm == null || pcm.Length != 6 * SegmentBytes)
			{
				return path + ": " + (pcm == null ? "null" : pcm.Length + " bytes");
			}
			for (int seg = 0; seg < 6; seg++)
			{
				int right = 0;
				// A segment holds ten 320-byte frames. Frames 2 to 7 leave out two frames at each
				// end, where the tone starts or stops.
				for (int frame = 2; frame < 8; frame++)
				{
					var pcmFrame = TestAudio.Slice(pcm, seg * SegmentBytes + frame * 320, 320);
					// A pauseRms of 0 asks for exact silence in the pause frames.
					right += (seg % 2 == 0 ? TestAudio.Level(pcmFrame, ToneHz, 8000) >= 5000 : TestAudio.Rms(pcmFrame) <= pauseRms) ? 1 : 0;
				}
				if (right < 4)
				{
					return string.Format("{0}: {1} {2} right in {3} of 6 frames", path, seg % 2 == 0 ? "tone" : "pause", seg / 2, right);
				}
			}
			return null;
		}

		/// <summary>
		/// The decoded speech follows the input: their 20 ms RMS envelopes correlate at 0.85 or more (the decoded
		/// one late by up to three frames, the coder's delay), and its level is within 3 dB of the input's.
		/// </summary>
		private static void AssertFollowsSpeech(byte[] pcm, byte[] decoded)
		{
			Assert.Equal(pcm.Length, decoded.Length);
			var input = new double[pcm.Length / 320];
			var output = new double[input.Length];
			for (int i = 0; i < input.Length; i++)
			{
				input[i] = TestAudio.Rms(TestAudio.Slice(pcm, i * 320, 320));
				output[i] = TestAudio.Rms(TestAudio.Slice(decoded, i * 320, 320));
			}
			double best = -1;
			// Computes the Pearson correlation with the output shifted later by 0 to 3 frames, and
			// keeps the best lag.
			for (int lag = 0; lag < 4; lag++)
			{
				var a = input.Take(input.Length - lag).ToArray();
				var b = output.Skip(lag).ToArray();
				double ma = a.Average(), mb = b.Average(), ab = 0, aa = 0, bb = 0;
				for (int i = 0; i < a.Length; i++)
				{
					ab += (a[i] - ma) * (b[i] - mb);
					aa += (a[i] - ma) * (a[i] - ma);
					bb += (b[i] - mb) * (b[i] - mb);
				}
				best = Math.Max(best, ab / Math.Sqrt(aa * bb));
			}
			Assert.True(best >= 0.85, "envelope correlation " + best);
			// The overall level must be within 3 dB either way.
			Assert.InRange(20 * Math.Log10(TestAudio.Rms(decoded) / TestAudio.Rms(pcm)), -3, 3);
		}

		private static Type InternalType(string name)
		{
			// Throws when the type is missing instead of returning null.
			return typeof(AudioCodecInfo).Assembly.GetType(name, true);
		}

		private static object Internal(string name)
		{
			// Passing true allows a non-public constructor.
			return Activator.CreateInstance(InternalType(name), true);
		}

		private static byte[] RoundTrip(AudioEncoder encoder, AudioDecoder decoder, byte[] pcm)
		{
			try
			{
				// The coders are released even when coding throws.
				return decoder.Decode(encoder.Encode(pcm));
			}
			finally
			{
				encoder.Release();
				decoder.Release();
			}
		}

		/// <summary>AudioConfig from a config file (AMBE_TYPE, DVSI_DONGLES), as a caller sets it.</summary>
		private static void Config(string ambeType, string dongles)
		{
			const string company = "GALVETIX.Audio.Tests.Ambe";
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), company);
			Directory.CreateDirectory(dir);
			try
			{
				File.WriteAllLines(Path.Combine(dir, "Audio3.config"), new[] { "Version = 16", "AMBE_TYPE = " + ambeType, "DVSI_DONGLES = " + dongles });
				// Init has to read the file during this call, because the folder is deleted in the
				// finally right after.
				AudioConfig.Init(company);
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		/// <summary>The DVSI dongle stand-in on a pseudo-terminal: stubs/DvsiDongle/start.sh, stopped on Dispose.</summary>
		private sealed class Dongle : IDisposable
		{
			private readonly Process m_process;

			public Dongle(string port)
			{
				Assert.True(File.ReadAllText("/proc/self/maps").Contains("libptymodem.so"),
					"Mono's SerialPort opens a pty only with libptymodem.so preloaded: run through dotnet test (the test build's runsettings)");
				var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
				// Walks up from the test output folder to the one that holds stubs/DvsiDongle.
				while (!File.Exists(Path.Combine(dir.FullName, "stubs/DvsiDongle/start.sh")))
				{
					dir = dir.Parent;
				}
				var info = new ProcessStartInfo("bash", "\"" + Path.Combine(dir.FullName, "stubs/DvsiDongle/start.sh") + "\" " + port);
				info.UseShellExecute = false;
				info.RedirectStandardOutput = true;
				info.EnvironmentVariables["DVSI_DONGLE_BIN"] = AppDomain.CurrentDomain.BaseDirectory;
				m_process = Process.Start(info);
				var line = m_process.StandardOutput.ReadLineAsync();
				// The script prints the port name once it is up, and up to 30 s are allowed for
				// that.
				Assert.True(line.Wait(30000) && line.Result == port, "The dongle stand-in did not start");
			}

			public void Dispose()
			{
				// kill sends SIGTERM, and the wait after it is bounded at 20 s.
				Process.Start("kill", m_process.Id.ToString()).WaitForExit();
				m_process.WaitForExit(20000);
			}
		}

		[Fact]
		public void AmbeDspiniCodesToneAndPausesAndSpeech()
		{
			var encoder = AudioCodecInfo.Ambe.GetEncoder();
			var decoder = AudioCodecInfo.Ambe.GetDecoder();
			try
			{
				Assert.Equal("AudioEncoderDspini", encoder.GetType().Name);
				var coded = encoder.Encode(Speech());
				Assert.Equal(60 * 7, coded.Length);
				// Frame 15 lies in the middle of the first pause (frames 10 to 19), where zero
				// input has to code to the dongle's silence frame.
				Assert.Equal(AudioEncoderDvsiDongle.SilenceFrame, TestAudio.Slice(coded, 15 * 7, 7));
				Assert.Null(ToneAndPausesFailure("DSPINI", decoder.Decode(coded), 0));

				// then speech (espeak-ng through the synthesizer stand-in), in whole frames
				var speech = AudioSynthesizer.GenerateSpeech("Unit seven, respond to the north gate, over.");
				speech.ChangeCodec(AudioCodecInfo.PCM8k);
				// Cut to whole 320-byte frames so that the input and decoded lengths match in
				// AssertFollowsSpeech.
				var pcm = TestAudio.Slice(speech.Data, 0, speech.Data.Length / 320 * 320);
				AssertFollowsSpeech(pcm, decoder.Decode(encoder.Encode(pcm)));
				// 300 bytes is less than one frame and gives null.
				Assert.Null(encoder.Encode(new byte[300]));
			}
			finally
			{
				encoder.Release();
				decoder.Release();
			}
		}

		[Fact]
		public void AmbeAudioSesStandInCodesToneAndPauses()
		{
			var manager = InternalType("GALVETIX.Audio.AudioSes.AudioSesManager");
			var cwd = Environment.CurrentDirectory;
			try
			{
				// The AudioSes folder of the test build holds AudioSes32.dll, and Initialize is
				// run with it as the current directory.
				Environment.CurrentDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AudioSes");
				manager.GetMethod("Initialize").Invoke(null, null);
				Assert.True((bool)manager.GetProperty("IsAvailable").GetValue(null));
				var encoder = (AudioEncoder)Internal("GALVETIX.Audio.AudioSes.AudioEncoderAudioSes");
				var decoder = (AudioDecoder)Internal("GALVETIX.Audio.AudioSes.AudioDecoderAudioSes");
				var coded = encoder.Encode(Speech());
				Assert.Equal(60 * 7, coded.Length);
				Assert.Null(ToneAndPausesFailure("AudioSes", decoder.Decode(coded), 10));
				encoder.Dispose();
				decoder.Dispose();
			}
			finally
			{
				Environment.CurrentDirectory = cwd;
				// Initialize runs again from the restored directory so that later tests see the
				// manager set up without that folder.
				manager.GetMethod("Initialize").Invoke(null, null);
			}
		}

		[Fact]
		public void AmbeServerCodecOnDongleElseSoftwareElseSilence()
		{
			// The process id keeps this port name apart from those of other test runs.
			var port = "/dev/ttyUSB-dvsi-" + Process.GetCurrentProcess().Id;
			var speech = Speech();
			try
			{
				// no dongle: the software codec with AMBE_TYPE 2, the silence frames with 1
				Config("2", port);
				Assert.Null(ToneAndPausesFailure("AMBE_TYPE 2 without dongle", RoundTrip(AudioCodecInfo.GetAmbeServerEncoder(), AudioCodecInfo.GetAmbeServerDecoder(), speech), 0));

				Config("1", port);
				var encoder = AudioCodecInfo.GetAmbeServerEncoder();
				var coded = encoder.Encode(speech);
				encoder.Release();
				Assert.Equal(60 * 7, coded.Length);
				for (int i = 0; i < coded.Length; i += 7)
				{
					Assert.Equal(AudioEncoderDvsiDongle.SilenceFrame, TestAudio.Slice(coded, i, 7));
				}
				var decoder = AudioCodecInfo.GetAmbeServerDecoder();
				// With AMBE_TYPE 1, decoding all-zero input has to give the same output as
				// decoding the silence frames.
				var decoded = decoder.Decode(new byte[coded.Length]);
				decoder.Release();
				decoder = AudioCodecInfo.GetAmbeServerDecoder();
				Assert.Equal(decoded, decoder.Decode(coded));
				decoder.Release();

				// the dongle, one coder at a time (one port); AudioCoderDvsi gives a packet 20 ms, which a busy
				// machine misses now and then: three tries
				using (new Dongle(port))
				{
					string failure = "";
					// failure starts non-null so that at least one try always runs, and a success
					// ends the loop.
					for (int attempt = 0; attempt < 3 && failure != null; attempt++)
					{
						encoder = AudioCodecInfo.GetAmbeServerEncoder();
						coded = encoder.Encode(speech);
						encoder.Release();
						decoder = AudioCodecInfo.GetAmbeServerDecoder();
						failure = ToneAndPausesFailure("dongle", decoder.Decode(coded), 10);
						decoder.Release();
					}
					Assert.Null(failure);
				}
			}
			finally
			{
				// Puts the default settings back for the other tests.
				Config("0", "Auto");
			}
		}

		[Theory]
		[InlineData(8000)]
		[InlineData(16000)]
		public void AgcRaisesQuietToneAndNcseLowersSteadyNoise(int rate)
		{
			var agc = (IAudioFilter)Internal("GALVETIX.Audio.Filters.AudioAutoGainControl");
			agc.GetType().GetMethod("Initialize").Invoke(agc, new object[] { (short)50 });
			var quiet = TestAudio.Tone(500, rate, 2000, 300);
			agc.Filter(rate, quiet);
			((IDisposable)agc).Dispose();
			var end = TestAudio.Slice(quiet, quiet.Length / 2, quiet.Length / 2);
			// Only the second half is measured, after the gain control has had time to settle.
			Assert.InRange(TestAudio.Level(end, 500, rate), 1500, 12000);

			// Two seconds of 16-bit noise at rate. The fixed seed gives the same samples on every
			// run.
			var noise = new byte[rate * 4];
			var random = new Random(5);
			for (int i = 0; i < noise.Length; i += 2)
			{
				short s = (short)random.Next(-1500, 1500);
				noise[i] = (byte)s;
				noise[i + 1] = (byte)(s >> 8);
			}
			double before = TestAudio.Rms(TestAudio.Slice(noise, noise.Length / 2, noise.Length / 2));
			using (var ncse = new AudioNoiceReductionDspini())
			{
				ncse.Initialize(50);
				ncse.Filter(rate, noise);
			}
			// Noise reduction must cut the RMS of the second half to a quarter or less (12 dB)
			// without silencing it completely.
			Assert.InRange(TestAudio.Rms(TestAudio.Slice(noise, noise.Length / 2, noise.Length / 2)), 1, before / 4);
		}
	}
}
