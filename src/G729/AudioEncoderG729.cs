/*
 * Wraps a GroovyCodecs G.729 encoder. Encode forwards each buffer to Process, and Release flushes
 * the encoder before the base release runs.
 */
namespace GALVETIX.Audio.G729
{
	internal class AudioEncoderG729 : AudioEncoder
	{
		private GroovyCodecs.G729.G729Encoder m_encoder;

		public AudioEncoderG729(AudioCodecInfo codec)
			: base(codec)
		{
			m_encoder = new GroovyCodecs.G729.G729Encoder();
		}

		public override void Release()
		{
			if (m_encoder != null)
			{
				m_encoder.Flush();
			}

			base.Release();
		}

		public override byte[] Encode(byte[] data)
		{
			return m_encoder.Process(data);
		}
	}
}
