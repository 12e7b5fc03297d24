using System;
using GALVETIX.Audio.Utils;
using GALVETIX.Audio.WebRtc;

namespace GALVETIX.Audio.Filters
{
	/// <summary>
	/// Noice reduction.
	/// </summary>
	public class AudioNoiceReduction : IAudioFilter, IDisposable
	{
		private NoiseSuppressor m_ncse;
		private int m_sampleRate;


		/// <summary>
		/// Constructor.
		/// </summary>
		public AudioNoiceReduction()
		{
			m_sampleRate = 8000;
			m_ncse = new NoiseSuppressor(m_sampleRate);
		}

		/// <summary>
		/// Dispose.
		/// </summary>
		public void Dispose()
		{
			m_ncse = null;
		}
		

		/// <summary>
		/// Maximum sample rate.
		/// </summary>
		public static int MaxSampleRate
		{
			get { return 16000; }
		}

		/// <summary>
		/// Level.
		/// </summary>
		public short Level { get; private set; }


		/// <summary>
		/// Initialize.
		/// </summary>
		/// <param name="level">Level.</param>
		public void Initialize(short level)
		{
			// Only a changed level rebuilds the suppressor, so repeating the same value keeps its
			// state.
			if (Level != level)
			{
				Level = level;
				m_ncse = new NoiseSuppressor(m_sampleRate);
			}
		}

		/// <summary>
		/// Reset.
		/// </summary>
		public void Reset()
		{
			m_ncse = new NoiseSuppressor(m_sampleRate);
		}

		/// <summary>
		/// Filter.
		/// </summary>
		/// <param name="sampleRate">Sample rate.</param>
		/// <param name="data">Data to filter.</param>
		public void Filter(int sampleRate, byte[] data)
		{
			// Level starts at zero, so nothing is processed until Initialize sets a nonzero level.
			// After Dispose the null check below makes Filter do nothing.
			if (Level == 0)
			{
				return;
			}

			if (m_ncse == null)
			{
				return;
			}

			// The suppressor is built for one sample rate, so a rate change between calls replaces
			// it and drops its accumulated state.
			if (m_sampleRate != sampleRate)
			{
				m_sampleRate = sampleRate;
				m_ncse = new NoiseSuppressor(m_sampleRate);
			}

			m_ncse.Process(data);
		}
	}
}
