using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using NAudio.Wave;

namespace GALVETIX.Audio.Examples
{
	/// <summary>
	/// Lists the audio devices, plays a WAV file on the default player, records from the default recorder
	/// and prints the DTMF digits it heard.
	///   DeviceExample.exe FILE.wav [SECONDS]     list, play FILE.wav, record SECONDS (3) and print the digits
	///   DeviceExample.exe tones DIGITS FILE.wav   write the DTMF tones of DIGITS into FILE.wav (16 kHz, 16-bit)
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// The three-argument "tones" form is checked first because the length check below
			// rejects three arguments.
			if (args.Length == 3 && args[0] == "tones")
			{
				writeTones(args[1], args[2]);
				return 0;
			}
			if (args.Length < 1 || args.Length > 2)
			{
				Console.Error.WriteLine("usage: DeviceExample.exe FILE.wav [SECONDS] | DeviceExample.exe tones DIGITS FILE.wav");
				return 2;
			}
			// A SECONDS argument that is not a number makes int.Parse throw before any device is
			// touched.
			int seconds = args.Length == 2 ? int.Parse(args[1]) : 3;

			AudioDeviceInfo.InitDevices();
			Console.WriteLine("Players:");
			foreach (AudioDeviceInfo player in AudioDeviceInfo.GetPlayers())
			{
				Console.WriteLine("  " + player.Name + (player.Equals(AudioDeviceInfo.DefaultPlayer) ? " (default)" : string.Empty));
			}
			Console.WriteLine("Recorders:");
			foreach (AudioDeviceInfo recorder in AudioDeviceInfo.GetRecorders())
			{
				Console.WriteLine("  " + recorder.Name + (recorder.Equals(AudioDeviceInfo.DefaultRecorder) ? " (default)" : string.Empty));
			}

			play(args[0]);
			string digits = record(seconds);
			Console.WriteLine("DTMF digits: " + digits);
			return 0;
		}

		/// <summary>
		/// Plays the file on the default player, 60 ms at a time as a caller streaming audio would.
		/// </summary>
		private static void play(string file)
		{
			AudioCodecInfo codec;
			byte[] pcm;
			using (AudioReader reader = new AudioReader(File.OpenRead(file)))
			{
				pcm = reader.ReadPcmMono(out codec);
			}
			// Length / 2 counts 16-bit samples. For example, 32000 bytes at 16000 Hz prints 1000
			// ms.
			Console.WriteLine("Playing " + file + " (" + codec.SampleRate + " Hz, " + pcm.Length / 2 * 1000L / codec.SampleRate + " ms)");

			using (AudioPlayer player = new AudioPlayer(string.Empty))
			{
				player.Open();
				// Waits up to 10 s for either state. An error reported after the player opened
				// still ends playback here.
				if (!waitFor(() => player.IsOpen || player.IsError, 10) || player.IsError)
				{
					Console.WriteLine("No default player");
					return;
				}
				// Bytes in 60 ms of this codec's PCM. Blocks are paced at that same 60 ms below.
				int block = codec.GetPcmFrameSize(60);
				Stopwatch clock = Stopwatch.StartNew();
				for (int offset = 0, n = 0; offset < pcm.Length; offset += block, n++)
				{
					// Block n goes out no earlier than n * 60 ms after the start. Comparing
					// against total elapsed time keeps the 5 ms sleeps from adding up to drift.
					while (clock.ElapsedMilliseconds < n * 60)
					{
						Thread.Sleep(5);
					}
					// The last block may be shorter than the others.
					byte[] data = new byte[Math.Min(block, pcm.Length - offset)];
					Buffer.BlockCopy(pcm, offset, data, 0, data.Length);
					player.WriteMono(codec, data);
				}
				// let the player's jitter buffer drain
				Thread.Sleep(AudioConfig.JitterMs + 500);
				player.Close();
			}
		}

		/// <summary>
		/// Records from the default recorder and returns the DTMF digits heard.
		/// </summary>
		private static string record(int seconds)
		{
			StringBuilder digits = new StringBuilder();
			using (AudioRecorder recorder = new AudioRecorder(AudioCodecInfo.PCM16k, string.Empty, true))
			{
				recorder.DTMF += (s, e) =>
				{
					// Appends and the final ToString take the same lock, so an event arriving late
					// cannot interleave with the read.
					lock (digits)
					{
						digits.Append(e.Data);
					}
				};
				Console.WriteLine("Recording " + seconds + " s");
				recorder.Open();
				Thread.Sleep(seconds * 1000);
				// Closing before the digits are read leaves the recorder no further window in
				// which to add digits.
				recorder.Close();
			}
			lock (digits)
			{
				return digits.ToString();
			}
		}

		/// <summary>
		/// The DTMF tones of the digits, 200 ms each, with 500 ms of silence before and after each.
		/// </summary>
		private static void writeTones(string digits, string file)
		{
			const int rate = 16000;
			using (WaveFileWriter writer = new WaveFileWriter(file, new WaveFormat(rate, 16, 1)))
			{
				// 16000 zero bytes are 8000 16-bit samples, which is 500 ms at 16 kHz. This leads
				// the file and follows every tone.
				byte[] silence = new byte[rate];
				writer.Write(silence, 0, silence.Length);
				foreach (char digit in digits)
				{
					ToneGenerator.Tone[] tones = ToneGenerator.DTMFGetFrequences(digit);
					byte[] tone = ToneGenerator.GenerateDualTone(tones[0].Frequency, tones[1].Frequency, rate, 200, 50);
					writer.Write(tone, 0, tone.Length);
					writer.Write(silence, 0, silence.Length);
				}
			}
		}

		/// <summary>
		/// Polls every 20 ms. Returns true once the condition holds, or false after the given
		/// seconds have passed.
		/// </summary>
		private static bool waitFor(Func<bool> condition, int seconds)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!condition())
			{
				if (clock.Elapsed.TotalSeconds > seconds)
				{
					return false;
				}
				Thread.Sleep(20);
			}
			return true;
		}
	}
}
