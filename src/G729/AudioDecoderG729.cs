/*
 * Wraps a GroovyCodecs G.729 decoder; Decode passes each buffer straight to its Process call.
 */
namespace GALVETIX.Audio.G729
{
	internal class AudioDecoderG729 : AudioDecoder
	{
		private GroovyCodecs.G729.G729Decoder m_decoder;

		public AudioDecoderG729(AudioCodecInfo codec)
			: base(codec)
		{
			m_decoder = new GroovyCodecs.G729.G729Decoder();
		}

		public override byte[] Decode(byte[] data)
		{
			return m_decoder.Process(data);
		}
	}
}
