using System;
using GALVETIX.Audio.Dspini;

namespace GALVETIX.Audio.Filters
{
	/// <summary>
	/// AGC.
	/// </summary>
	internal class AudioAutoGainControl : IAudioFilter, IDisposable
	{
		private AudioAutoGainControlDspini m_agc;

		/// <summary>
		/// Constructor.
		/// </summary>
		public AudioAutoGainControl()
		{
			m_agc = new AudioAutoGainControlDspini();
		}

		/// <summary>
		/// Dispose.
		/// </summary>
		public void Dispose()
		{
			// Afterwards every method skips the inner control, so a second Dispose or a later
			// Filter call does nothing.
			if (m_agc != null)
			{
				m_agc.Dispose();
				m_agc = null;
			}
		}


		/// <summary>
		/// Maximum sample rate.
		/// </summary>
		public static int MaxSampleRate
		{
			get { return 8000; }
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
			Level = level;

			if (m_agc != null)
			{
				m_agc.Initialize(level);
			}
		}
		
		/// <summary>
		/// Filter.
		/// </summary>
		/// <param name="sampleRate">Sample rate.</param>
		/// <param name="data">Data to filter.</param>
		public void Filter(int sampleRate, byte[] data)
		{
			// Zero disables the filter. Level starts at zero, so nothing runs until Initialize
			// sets a nonzero value.
			if (Level == 0)
			{
				return;
			}

			if (m_agc != null)
			{
				m_agc.Filter(sampleRate, data);
			}
		}

		/// <summary>
		/// Reset.
		/// </summary>
		public void Reset()
		{
			if (m_agc != null)
			{
				m_agc.Reset();
			}
		}
	}
}
