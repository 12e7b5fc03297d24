using System;

namespace GALVETIX.Audio
{
	/// <summary>
	/// Base of the audio decoders; instances are pooled by their codec.
	/// </summary>
	public abstract class AudioDecoder : IDisposable
	{
		/// <summary>Bits in one byte.</summary>
		protected const int BITS_IN_BYTE = 8;

		private AudioCodecInfo m_codec;

		protected AudioDecoder(AudioCodecInfo codec)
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
		/// Decodes data of the codec to PCM 16 bit.
		/// </summary>
		public abstract byte[] Decode(byte[] data);

		/// <summary>
		/// Called when the decoder is taken for use.
		/// </summary>
		protected internal virtual void Alloc()
		{
		}

		/// <summary>
		/// Returns the decoder to the pool of its codec.
		/// </summary>
		public virtual void Release()
		{
			m_codec.ReleaseDecoder(this);
		}

		public virtual void Dispose()
		{
		}
	}
}
