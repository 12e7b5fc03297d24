using System;
using NAudio.Dsp;

namespace GALVETIX.Audio
{
	/// <summary>
	/// Sample rate converter of PCM 16 bit data; one instance per stream (keeps the filter state between calls).
	/// </summary>
	public class AudioConverter : IDisposable
	{
		private WdlResampler m_resampler;
		private int m_fromRate;
		private int m_toRate;
		private int m_channels;
		private long m_inFrames;
		private long m_outFrames;
		// the other direction, kept when one instance converts there and back (DSPINI filters)
		private AudioConverter m_back;

		/// <summary>
		/// Resamples interleaved PCM 16 bit data of the channels.
		/// </summary>
		public byte[] Resample(int fromRate, int toRate, int channels, byte[] data)
		{
			if (data == null || fromRate == toRate)
			{
				return data;
			}
			if (m_resampler != null && m_fromRate == toRate && m_toRate == fromRate && m_channels == channels)
			{
				return (m_back = m_back ?? new AudioConverter()).Resample(fromRate, toRate, channels, data);
			}
			if (m_resampler == null || m_fromRate != fromRate || m_toRate != toRate || m_channels != channels)
			{
				m_inFrames = m_outFrames = 0;
				m_resampler = new WdlResampler();
				m_resampler.SetMode(true, 2, false);
				m_resampler.SetFilterParms();
				m_resampler.SetFeedMode(true);
				m_resampler.SetRates(fromRate, toRate);
				m_fromRate = fromRate;
				m_toRate = toRate;
				m_channels = channels;
			}

			int frames = data.Length / 2 / channels;
			float[] inBuffer;
			int inOffset;
			m_resampler.ResamplePrepare(frames, channels, out inBuffer, out inOffset);
			for (int i = 0; i < frames * channels; i++)
			{
				inBuffer[inOffset + i] = BitConverter.ToInt16(data, i * 2) / 32768f;
			}

			int maxFrames = (int)((long)frames * toRate / fromRate) + 16;
			float[] outBuffer = new float[maxFrames * channels];
			int outFrames = m_resampler.ResampleOut(outBuffer, 0, frames, maxFrames, channels);

			// the resampler's delay: lead with silence so the output keeps the input's length at the new rate
			m_inFrames += frames;
			int lead = (int)Math.Max(0, m_inFrames * toRate / fromRate - m_outFrames - outFrames);
			m_outFrames += outFrames + lead;
			byte[] ret = new byte[(lead + outFrames) * channels * 2];
			for (int i = 0; i < outFrames * channels; i++)
			{
				int s = (int)Math.Round(outBuffer[i] * 32768f);
				s = Math.Max(short.MinValue, Math.Min(short.MaxValue, s));
				ret[(lead * channels + i) * 2] = (byte)(s & 0xFF);
				ret[(lead * channels + i) * 2 + 1] = (byte)((s >> 8) & 0xFF);
			}
			return ret;
		}

		public void Dispose()
		{
			m_resampler = null;
			m_back = null;
		}
	}
}
