using System;

namespace GALVETIX.Audio.Tests
{
	/// <summary>Signals and measures for the tests (PCM 16 bit mono).</summary>
	internal static class TestAudio
	{
		public static byte[] Tone(double frequency, int sampleRate, int ms, double amplitude = 8000)
		{
			// Sample count is truncated: 8 kHz and 20 ms give 160 samples, 320 bytes.
			int n = sampleRate * ms / 1000;
			var ret = new byte[n * 2];
			for (int i = 0; i < n; i++)
			{
				short s = (short)(amplitude * Math.Sin(2 * Math.PI * frequency * i / sampleRate));
				// Samples are stored little-endian, low byte first.
				ret[i * 2] = (byte)s;
				ret[i * 2 + 1] = (byte)(s >> 8);
			}
			return ret;
		}

		public static short[] Samples(byte[] pcm)
		{
			// An odd trailing byte is dropped.
			var ret = new short[pcm.Length / 2];
			Buffer.BlockCopy(pcm, 0, ret, 0, ret.Length * 2);
			return ret;
		}

		public static double Rms(byte[] pcm)
		{
			double sum = 0;
			var s = Samples(pcm);
			foreach (var x in s)
			{
				sum += (double)x * x;
			}
			// Empty data gives 0, not the NaN of 0 / 0.
			return s.Length == 0 ? 0 : Math.Sqrt(sum / s.Length);
		}

		/// <summary>Amplitude of the frequency in the data (Goertzel).</summary>
		public static double Level(byte[] pcm, double frequency, int sampleRate)
		{
			var s = Samples(pcm);
			double w = 2 * Math.PI * frequency / sampleRate, re = 0, im = 0;
			for (int i = 0; i < s.Length; i++)
			{
				re += s[i] * Math.Cos(w * i);
				im -= s[i] * Math.Sin(w * i);
			}
			// Scaled by 2 / N, a tone of amplitude A at this frequency reads about A; tones not
			// ending on a whole cycle read a little off, so tests check ranges.
			return s.Length == 0 ? 0 : 2 * Math.Sqrt(re * re + im * im) / s.Length;
		}

		/// <summary>Frequency of a tone from its zero crossings.</summary>
		public static double Frequency(byte[] pcm, int sampleRate)
		{
			var s = Samples(pcm);
			int crossings = 0;
			for (int i = 1; i < s.Length; i++)
			{
				if ((s[i - 1] < 0) != (s[i] < 0))
				{
					crossings++;
				}
			}
			// Two crossings per cycle: 400 crossings in 1600 samples at 8 kHz give 400 / 2 × 8000
			// / 1600 = 1000 Hz. A zero sample counts as positive.
			return crossings / 2.0 * sampleRate / s.Length;
		}

		/// <summary>Codes the data with the codec's pooled encoder and decodes it with its pooled decoder.</summary>
		public static byte[] RoundTrip(AudioCodecInfo codec, byte[] pcm, out byte[] coded)
		{
			// Both come from the codec's pool and are handed back with Release.
			var encoder = codec.GetEncoder();
			var decoder = codec.GetDecoder();
			coded = encoder.Encode(pcm);
			var decoded = decoder.Decode(coded);
			encoder.Release();
			decoder.Release();
			return decoded;
		}

		public static byte[] Slice(byte[] data, int offset, int count)
		{
			var ret = new byte[count];
			Buffer.BlockCopy(data, offset, ret, 0, count);
			return ret;
		}
	}
}
