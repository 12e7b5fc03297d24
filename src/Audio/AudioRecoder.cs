using System;

namespace GALVETIX.Audio
{
	/// <summary>
	/// Recodes audio data of any codec and rate to one codec; partial frames wait for the next call.
	/// </summary>
	public class AudioRecoder : IDisposable
	{
		private const int C_MAX_VARIABLE_FRAME_MS = 120;

		private AudioCodecInfo m_codec;
		private AudioDecoder m_decoder;
		private AudioEncoder m_encoder;
		private AudioConverter m_resampler = new AudioConverter();
		private byte[] m_pending = new byte[0];

		public AudioRecoder(AudioCodecInfo codec)
		{
			m_codec = codec;
		}

		/// <summary>
		/// Codec of the recoded data.
		/// </summary>
		public AudioCodecInfo Codec
		{
			get { return m_codec; }
		}

		/// <summary>
		/// Best PCM codec to process data of the sample rate before it is recoded.
		/// </summary>
		public AudioCodecInfo GetBestPcmCodec(int sampleRate)
		{
			return AudioCodecInfo.GetBestPcmCodec(Math.Min(sampleRate, m_codec.SampleRate));
		}

		/// <summary>
		/// Recodes data of the source codec.
		/// </summary>
		public byte[] Recode(AudioCodecInfo srcCodec, byte[] data)
		{
			if (data == null)
			{
				return null;
			}
			if (srcCodec == m_codec && m_pending.Length == 0)
			{
				return data;
			}
			if (m_decoder == null || m_decoder.Codec != srcCodec)
			{
				m_decoder?.Release();
				m_decoder = srcCodec.GetDecoder();
			}
			return RecodePcm(srcCodec.SampleRate, m_decoder.Decode(data));
		}

		/// <summary>
		/// Recodes PCM 16 bit mono data of the sample rate.
		/// </summary>
		public byte[] RecodePcm(int sampleRate, byte[] pcm)
		{
			if (pcm == null)
			{
				return null;
			}
			pcm = m_resampler.Resample(sampleRate, m_codec.SampleRate, 1, pcm);

			byte[] all = new byte[m_pending.Length + pcm.Length];
			Buffer.BlockCopy(m_pending, 0, all, 0, m_pending.Length);
			Buffer.BlockCopy(pcm, 0, all, m_pending.Length, pcm.Length);

			int frameSize = m_codec.GetPcmFrameSize(m_codec.MinFrameSizeMs);
			int size = all.Length / frameSize * frameSize;
			if (m_codec.IsVariableLength)
			{
				size = Math.Min(size, m_codec.GetPcmFrameSize(C_MAX_VARIABLE_FRAME_MS));
			}
			m_pending = new byte[all.Length - size];
			Buffer.BlockCopy(all, size, m_pending, 0, m_pending.Length);
			if (size == 0)
			{
				return new byte[0];
			}

			byte[] frames = new byte[size];
			Buffer.BlockCopy(all, 0, frames, 0, size);
			if (m_encoder == null)
			{
				m_encoder = m_codec.GetEncoder();
			}
			return m_encoder.Encode(frames);
		}

		/// <summary>
		/// Forgets the waiting data and the coders' state.
		/// </summary>
		public void Reset()
		{
			m_pending = new byte[0];
			m_resampler.Dispose();
			m_decoder?.Release();
			m_decoder = null;
			m_encoder?.Release();
			m_encoder = null;
		}

		public void Dispose()
		{
			Reset();
		}
	}
}
