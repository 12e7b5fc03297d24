using System;
using System.Collections.Generic;
using NAudio.Dsp;

namespace GALVETIX.Audio.WebRtc
{
	/// <summary>
	/// Noise suppressor of PCM 16 bit mono data (8 and 16 kHz): short-time spectra, a noise estimate that follows
	/// the spectral minimum over time and the median over neighbour bins, and a Wiener gain. Output lags by one frame.
	/// </summary>
	public class NoiseSuppressor
	{
		private const float C_GAIN_FLOOR = 0.1f;
		private const float C_NOISE_RISE = 1.02f;
		private const int C_MEDIAN_BINS = 8;

		private readonly int m_frame;
		private readonly int m_hop;
		private readonly int m_log2;
		private readonly float[] m_window;
		private readonly float[] m_input;
		private readonly float[] m_overlap;
		private readonly float[] m_smooth;
		private readonly float[] m_noise;
		private readonly Queue<float> m_output = new Queue<float>();
		private int m_filled;
		private bool m_started;

		public NoiseSuppressor(int sampleRate)
		{
			m_log2 = sampleRate >= 16000 ? 9 : 8;
			m_frame = 1 << m_log2;
			m_hop = m_frame / 2;
			m_window = new float[m_frame];
			for (int i = 0; i < m_frame; i++)
			{
				m_window[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / m_frame));
			}
			m_input = new float[m_frame];
			m_overlap = new float[m_frame];
			m_smooth = new float[m_frame / 2 + 1];
			m_noise = new float[m_frame / 2 + 1];
			for (int i = 0; i < m_hop; i++)
			{
				m_output.Enqueue(0f);
			}
		}

		/// <summary>
		/// Suppresses the noise of the data in place.
		/// </summary>
		public void Process(byte[] data)
		{
			for (int i = 0; i + 1 < data.Length; i += 2)
			{
				m_input[m_hop + m_filled] = BitConverter.ToInt16(data, i);
				if (++m_filled == m_hop)
				{
					processFrame();
					Array.Copy(m_input, m_hop, m_input, 0, m_hop);
					m_filled = 0;
				}
				int s = (int)Math.Round(m_output.Dequeue());
				s = Math.Max(short.MinValue, Math.Min(short.MaxValue, s));
				data[i] = (byte)(s & 0xFF);
				data[i + 1] = (byte)((s >> 8) & 0xFF);
			}
		}

		private void processFrame()
		{
			var spectrum = new Complex[m_frame];
			for (int i = 0; i < m_frame; i++)
			{
				spectrum[i].X = m_input[i] * m_window[i];
			}
			FastFourierTransform.FFT(true, m_log2, spectrum);

			int bins = m_frame / 2 + 1;
			for (int k = 0; k < bins; k++)
			{
				float power = spectrum[k].X * spectrum[k].X + spectrum[k].Y * spectrum[k].Y;
				m_smooth[k] = m_started ? 0.7f * m_smooth[k] + 0.3f * power : power;
			}
			var neighbours = new List<float>();
			for (int k = 0; k < bins; k++)
			{
				float tracked = !m_started || m_smooth[k] < m_noise[k] ? m_smooth[k] : m_noise[k] * C_NOISE_RISE;
				neighbours.Clear();
				for (int j = Math.Max(0, k - C_MEDIAN_BINS); j <= Math.Min(bins - 1, k + C_MEDIAN_BINS); j++)
				{
					neighbours.Add(m_smooth[j]);
				}
				neighbours.Sort();
				m_noise[k] = Math.Min(tracked, 2f * neighbours[neighbours.Count / 2]);
			}
			m_started = true;

			for (int k = 0; k < bins; k++)
			{
				float snr = m_noise[k] > 0 ? Math.Max(m_smooth[k] / m_noise[k] - 1f, 0f) : 1e6f;
				float gain = Math.Max(snr / (1f + snr), C_GAIN_FLOOR);
				spectrum[k].X *= gain;
				spectrum[k].Y *= gain;
				if (k > 0 && k < m_frame / 2)
				{
					spectrum[m_frame - k].X *= gain;
					spectrum[m_frame - k].Y *= gain;
				}
			}
			FastFourierTransform.FFT(false, m_log2, spectrum);

			for (int i = 0; i < m_frame; i++)
			{
				m_overlap[i] += spectrum[i].X * m_window[i];
			}
			for (int i = 0; i < m_hop; i++)
			{
				m_output.Enqueue(m_overlap[i]);
			}
			Array.Copy(m_overlap, m_hop, m_overlap, 0, m_hop);
			Array.Clear(m_overlap, m_hop, m_hop);
		}
	}
}
