using System;

namespace GALVETIX.Audio
{
	/// <summary>
	/// Base of the audio encoders; instances are pooled by their codec.
	/// </summary>
	public abstract class AudioEncoder : IDisposable
	{
		/// <summary>Bits in one byte.</summary>
		protected const int BITS_IN_BYTE = 8;

		private AudioCodecInfo m_codec;

		protected AudioEncoder(AudioCodecInfo codec)
		{
			m_codec = codec;
		}

		/// <summary>
		/// Codec of the encoded data.
		/// </summary>
		public AudioCodecInfo Codec
		{
			get { return m_codec; }
		}

		/// <summary>
		/// Encodes PCM 16 bit data to the codec.
		/// </summary>
		public abstract byte[] Encode(byte[] data);

		/// <summary>
		/// Called when the encoder is taken for use.
		/// </summary>
		protected internal virtual void Alloc()
		{
		}

		/// <summary>
		/// Returns the encoder to the pool of its codec.
		/// </summary>
		public virtual void Release()
		{
			m_codec.ReleaseEncoder(this);
		}

		public virtual void Dispose()
		{
		}
	}
}
