using System;

namespace NAudio.Dsp
{
	using GALVETIX.Audio.Filters;

	/// <summary>
	/// Fourth order Butterworth filter: two biquad sections (the vendor's NAudio build had it; NAudio.Core has not).
	/// </summary>
	public class ButterworthFilter
	{
		private BiQuadFilter[] m_sections;

		private ButterworthFilter(BiQuadFilter[] sections)
		{
			m_sections = sections;
		}

		/// <summary>
		/// High pass filter; q 0.707 gives the Butterworth response.
		/// </summary>
		public static ButterworthFilter HighPassFilter(float sampleRate, float cutoffFrequency, float q)
		{
			// With q 0.707 the sections get Q of about 0.541 and 1.307, the two Q values of a
			// fourth-order Butterworth cascade.
			return new ButterworthFilter(new[] {
				BiQuadFilter.HighPassFilter(sampleRate, cutoffFrequency, q * 0.7654f),
				BiQuadFilter.HighPassFilter(sampleRate, cutoffFrequency, q * 1.8478f) });
		}

		/// <summary>
		/// Low pass filter; q 0.707 gives the Butterworth response.
		/// </summary>
		public static ButterworthFilter LowPassFilter(float sampleRate, float cutoffFrequency, float q)
		{
			return new ButterworthFilter(new[] {
				BiQuadFilter.LowPassFilter(sampleRate, cutoffFrequency, q * 0.7654f),
				BiQuadFilter.LowPassFilter(sampleRate, cutoffFrequency, q * 1.8478f) });
		}

		/// <summary>
		/// Filters PCM 16 bit data in place.
		/// </summary>
		public void Transform(byte[] data)
		{
			// Sections run in sequence over the whole buffer; each keeps its state between calls,
			// so buffers must be consecutive.
			foreach (var section in m_sections)
			{
				section.Transform(data);
			}
		}
	}
}

namespace GALVETIX.Audio.Filters
{
	using NAudio.Dsp;

	/// <summary>
	/// BiQuadFilter on PCM 16 bit data (the vendor's NAudio build had it; NAudio.Core has not).
	/// </summary>
	internal static class BiQuadFilterExtensions
	{
		/// <summary>
		/// Filters PCM 16 bit data in place.
		/// </summary>
		public static void Transform(this BiQuadFilter filter, byte[] data)
		{
			// An odd trailing byte is left unchanged.
			for (int i = 0; i + 1 < data.Length; i += 2)
			{
				// Scales to about -1..1 for the filter and back.
				int s = (int)Math.Round(filter.Transform(BitConverter.ToInt16(data, i) / 32768f) * 32768f);
				// Overshoot is clipped, e.g. 1.1 becomes 36045, stored as 32767.
				s = Math.Max(short.MinValue, Math.Min(short.MaxValue, s));
				data[i] = (byte)(s & 0xFF);
				data[i + 1] = (byte)((s >> 8) & 0xFF);
			}
		}
	}
}
