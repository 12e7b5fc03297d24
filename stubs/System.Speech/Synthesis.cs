// Stand-in for the .NET Framework's System.Speech.Synthesis (Mono has no System.Speech), as GALVETIX.Audio's
// AudioSynthesizer calls it. It hands on to Debian's espeak-ng program (package espeak-ng): its voices are the
// installed voices, and Speak runs it with the selected voice and converts its WAV output to the format given
// to SetOutputToAudioStream.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Speech.AudioFormat;
using System.Text;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
	/// <summary>
	/// Voices are read from the rows of espeak-ng's --voices listing, and the selected voice's file
	/// is passed as -v. Speak averages espeak-ng's WAV down to one channel, resamples it with a
	/// windowed sinc to the requested rate, and writes it to the stream given to
	/// SetOutputToAudioStream as 8- or 16-bit PCM with the same signal on every channel, so that
	/// method must be called first.
	/// </summary>
	public class VoiceInfo
	{
		internal VoiceInfo(string name, string id)
		{
			Name = name;
			Id = id;
		}

		public string Name { get; private set; }

		/// <summary>espeak-ng's voice file, its -v argument</summary>
		internal string Id { get; private set; }
	}

	public class InstalledVoice
	{
		internal InstalledVoice(VoiceInfo voiceInfo)
		{
			VoiceInfo = voiceInfo;
			Enabled = true;
		}

		public VoiceInfo VoiceInfo { get; private set; }

		public bool Enabled { get; set; }
	}

	public sealed class SpeechSynthesizer : IDisposable
	{
		private VoiceInfo m_voice;
		private Stream m_output;
		private SpeechAudioFormatInfo m_format;

		public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
		{
			// Pty Language Age/Gender VoiceName File Other Languages
			List<InstalledVoice> voices = new List<InstalledVoice>();
			string list = Encoding.UTF8.GetString(ESpeak.Run("--voices", null));
			foreach (string line in list.Split('\n'))
			{
				string[] columns = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
				if (columns.Length < 5 || columns[0] == "Pty")
					continue;
				voices.Add(new InstalledVoice(new VoiceInfo(columns[3].Replace('_', ' ').Trim(), columns[4])));
			}
			return voices.AsReadOnly();
		}

		public void SelectVoice(string name)
		{
			foreach (InstalledVoice voice in GetInstalledVoices())
				if (voice.VoiceInfo.Name == name)
				{
					m_voice = voice.VoiceInfo;
					return;
				}
			throw new ArgumentException("Voice '" + name + "' is not installed", "name");
		}

		public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
		{
			if (audioDestination == null)
				throw new ArgumentNullException("audioDestination");
			if (formatInfo == null)
				throw new ArgumentNullException("formatInfo");
			m_output = audioDestination;
			m_format = formatInfo;
		}

		public void Speak(string textToSpeak)
		{
			if (textToSpeak == null)
				throw new ArgumentNullException("textToSpeak");
			// Unlike the .NET Framework class, which speaks to the default audio device until an
			// output is set, this stub throws when SetOutputToAudioStream has not been called.
			if (m_output == null)
				throw new InvalidOperationException("No output: only SetOutputToAudioStream is supported");

			string args = "-b 1 --stdin --stdout" + (m_voice == null ? string.Empty : " -v " + m_voice.Id);
			byte[] wav = ESpeak.Run(args, Encoding.UTF8.GetBytes(textToSpeak));
			if (wav.Length == 0)
				return;     // nothing to say: espeak-ng writes no WAV at all
			int rate, channels;
			double[] mono = Wave.ReadMono(wav, out rate, out channels);
			mono = Wave.Resample(mono, rate, m_format.SamplesPerSecond);
			byte[] pcm = Wave.ToPcm(mono, m_format.BitsPerSample, m_format.ChannelCount);
			m_output.Write(pcm, 0, pcm.Length);
		}

		public void Dispose()
		{
			m_output = null;
		}
	}

	internal static class ESpeak
	{
		private const string C_PROGRAM = "espeak-ng";

		public static byte[] Run(string arguments, byte[] input)
		{
			ProcessStartInfo info = new ProcessStartInfo(C_PROGRAM, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.CreateNoWindow = true;

			Process process;
			try
			{
				process = Process.Start(info);
			}
			catch (Exception err)
			{
				throw new InvalidOperationException(C_PROGRAM + " cannot be started (Debian package espeak-ng)", err);
			}

			using (process)
			{
				Task<string> error = process.StandardError.ReadToEndAsync();
				Task write = Task.Run(() =>
				{
					try
					{
						if (input != null)
							process.StandardInput.BaseStream.Write(input, 0, input.Length);
						process.StandardInput.Close();
					}
					catch (IOException)
					{
					}
				});

				byte[] output;
				using (MemoryStream memory = new MemoryStream())
				{
					process.StandardOutput.BaseStream.CopyTo(memory);
					output = memory.ToArray();
				}
				process.WaitForExit();
				write.Wait();
				if (process.ExitCode != 0)
					throw new InvalidOperationException(C_PROGRAM + " " + arguments + " failed (" + process.ExitCode + "): " + error.Result.Trim());
				return output;
			}
		}
	}

	internal static class Wave
	{
		/// <summary>RIFF WAV (PCM 8/16 bit) -> samples, channels averaged; espeak-ng writes no data length when it writes to a pipe</summary>
		public static double[] ReadMono(byte[] wav, out int rate, out int channels)
		{
			if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
				throw new InvalidDataException("espeak-ng gave no WAV data");
			rate = 0;
			channels = 0;
			int bits = 0;
			int pos = 12;
			while (pos + 8 <= wav.Length)
			{
				string id = Encoding.ASCII.GetString(wav, pos, 4);
				long size = BitConverter.ToUInt32(wav, pos + 4);
				pos += 8;
				if (id == "fmt ")
				{
					channels = BitConverter.ToInt16(wav, pos + 2);
					rate = BitConverter.ToInt32(wav, pos + 4);
					bits = BitConverter.ToInt16(wav, pos + 14);
				}
				else if (id == "data")
				{
					if (rate <= 0 || channels <= 0 || (bits != 8 && bits != 16))
						throw new InvalidDataException("espeak-ng gave an unknown WAV format");
					int bytes = (bits / 8) * channels;
					int count = (int)(Math.Min(size, wav.Length - pos) / bytes);
					double[] samples = new double[count];
					for (int i = 0; i < count; i++)
					{
						double sum = 0;
						for (int c = 0; c < channels; c++)
						{
							int at = pos + i * bytes + c * bits / 8;
							sum += bits == 16 ? BitConverter.ToInt16(wav, at) : (wav[at] - 128) * 256;
						}
						samples[i] = sum / channels;
					}
					return samples;
				}
				pos += (int)Math.Min(size + (size & 1), wav.Length);
			}
			throw new InvalidDataException("espeak-ng gave a WAV without data");
		}

		/// <summary>Band-limited (windowed sinc) change of sample rate</summary>
		public static double[] Resample(double[] x, int fromRate, int toRate)
		{
			if (fromRate == toRate)
				return x;
			double ratio = (double)toRate / fromRate;
			double cutoff = Math.Min(1.0, ratio) * 0.95;    // of the input's Nyquist frequency
			double span = 16 / cutoff;                      // input samples each side
			double[] y = new double[(int)((long)x.Length * toRate / fromRate)];
			for (int i = 0; i < y.Length; i++)
			{
				double t = i / ratio;
				int first = Math.Max(0, (int)Math.Ceiling(t - span));
				int last = Math.Min(x.Length - 1, (int)Math.Floor(t + span));
				double sum = 0;
				for (int k = first; k <= last; k++)
				{
					double d = t - k;
					double arg = Math.PI * d * cutoff;
					double sinc = arg == 0 ? 1 : Math.Sin(arg) / arg;
					double window = 0.5 + 0.5 * Math.Cos(Math.PI * d / span);
					sum += x[k] * cutoff * sinc * window;
				}
				y[i] = sum;
			}
			return y;
		}

		public static byte[] ToPcm(double[] samples, int bits, int channels)
		{
			int bytes = bits / 8;
			byte[] pcm = new byte[samples.Length * bytes * channels];
			int pos = 0;
			foreach (double sample in samples)
			{
				int s = (int)Math.Round(sample);
				s = s > short.MaxValue ? short.MaxValue : (s < short.MinValue ? short.MinValue : s);
				for (int c = 0; c < channels; c++)
				{
					if (bits == 16)
					{
						pcm[pos++] = (byte)s;
						pcm[pos++] = (byte)(s >> 8);
					}
					else
						pcm[pos++] = (byte)((s >> 8) + 128);
				}
			}
			return pcm;
		}
	}
}
