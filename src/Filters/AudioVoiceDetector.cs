/*
 * Decides whether a PCM buffer holds voice by encoding it with Opus, decoding the result and then
 * reading the decoder's IsVoiceDetected flag. Both codecs use one codec description chosen for the
 * sample rate. Calls are serialized on m_syncObj because the codecs keep state across buffers.
 */
using System;
using GALVETIX.Audio.Opus.Managed;
using GALVETIX.Lock;

namespace GALVETIX.Audio.Filters
{
	/// <summary>
	/// Voice detector.
	/// </summary>
	public class AudioVoiceDetector : IDisposable
	{
		private AudioEncoderOpus m_encoder;
		private AudioDecoderOpus m_decoder;
		private object m_syncObj = new object();

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="sampleRate">Sample rate.</param>
		public AudioVoiceDetector(int sampleRate)
		{
			AudioCodecInfo info = AudioCodecInfo.GetBestOpusCodec(sampleRate);

			m_encoder = new AudioEncoderOpus(info);
			m_decoder = new AudioDecoderOpus(info);
		}

		/// <summary>
		/// Dispose.
		/// </summary>
		public void Dispose()
		{
			// Each codec is disposed in its own try, so a failure in one still releases the other;
			// after this, Detect returns false.
			try
			{
				if (m_encoder != null)
				{
					m_encoder.Dispose();
				}
			}
			catch { }
			m_encoder = null;

			try
			{
				if (m_decoder != null)
				{
					m_decoder.Dispose();
				}
			}
			catch { }
			m_decoder = null;
		}

		/// <summary>
		/// Detect voice.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <returns>Is voice or not.</returns>
		public bool Detect(byte[] data)
		{
			if (data == null || data.Length == 0 ||
				m_encoder == null || m_decoder == null)
			{
				return false;
			}

			using (LockManager.Lock(m_syncObj))
			{
				byte[] encData = m_encoder.Encode(data);
				m_decoder.Decode(encData);
				return m_decoder.IsVoiceDetected;
			}
		}
	}
}
