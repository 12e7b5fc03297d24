/*
 * Band-limits audio in place by running a high-pass biquad at FrequenceMin and then a low-pass
 * biquad at FrequenceMax over each buffer. Filter calls validateFilters first. That method builds
 * each stage lazily and rebuilds it only when the sample rate or that stage's cutoff differs from
 * what it was built with. For example, 300 and 3400 at 8000 Hz keep roughly the 300–3400 Hz band.
 */
using System;

namespace GALVETIX.Audio.Filters
{
	/// <summary>
	/// Range filter.
	/// </summary>
	public class AudioFilterRangeBeQuad : IAudioFilter
	{
		private int m_sampleRate;
		private int m_frequenceMin;
		/// <summary>
		/// Holds the cutoff that the current m_filterMin was built from; it is compared with
		/// m_frequenceMin to catch setter changes.
		/// </summary>
		private int m_frequenceMinCurr;
		private int m_frequenceMax;
		private int m_frequenceMaxCurr;

		private NAudio.Dsp.BiQuadFilter m_filterMin = null;
		private NAudio.Dsp.BiQuadFilter m_filterMax = null;


		/// <summary>
		/// Min frequence.
		/// </summary>
		public int FrequenceMin
		{
			get { return m_frequenceMin; }
			set { m_frequenceMin = value; }
		}

		/// <summary>
		/// Max frequence.
		/// </summary>
		public int FrequenceMax
		{
			get { return m_frequenceMax; }
			set { m_frequenceMax = value; }
		}


		/// <summary>
		/// Reset.
		/// </summary>
		public void Reset()
		{
			m_filterMin = null;
			m_frequenceMinCurr = 0;

			m_filterMax = null;
			m_frequenceMaxCurr = 0;

			// A zero rate makes the next Filter call with a nonzero rate rebuild both stages.
			m_sampleRate = 0;
		}

		/// <summary>
		/// Filter.
		/// </summary>
		/// <param name="sampleRate">Sample rate.</param>
		/// <param name="data">Data to filter.</param>
		public void Filter(int sampleRate, byte[] data)
		{
			validateFilters(sampleRate);

			if (m_filterMin != null)
			{
				m_filterMin.Transform(data);
			}

			if (m_filterMax != null)
			{
				m_filterMax.Transform(data);
			}
		}

		private void validateFilters(int sampleRate)
		{
			if (m_sampleRate != sampleRate || m_frequenceMinCurr != m_frequenceMin)
			{
				m_filterMin = null;
				// A cutoff of zero or less leaves this stage null, so Filter skips it.
				if (m_frequenceMin > 0)
				{
					m_filterMin = NAudio.Dsp.BiQuadFilter.HighPassFilter(sampleRate, m_frequenceMin, 0.707f);
				}
				m_frequenceMinCurr = m_frequenceMin;
			}

			if (m_sampleRate != sampleRate || m_frequenceMaxCurr != m_frequenceMax)
			{
				m_filterMax = null;
				if (m_frequenceMax > 0)
				{
					m_filterMax = NAudio.Dsp.BiQuadFilter.LowPassFilter(sampleRate, m_frequenceMax, 0.707f);
				}
				m_frequenceMaxCurr = m_frequenceMax;
			}

			m_sampleRate = sampleRate;
		}
	}
}
