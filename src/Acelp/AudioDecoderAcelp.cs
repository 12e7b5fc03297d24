/*
 * Decodes ACELP in 18-byte frames with one library decoder made in Alloc, which must run before
 * Decode; each frame's 480 PCM bytes are copied in order into one array.
 */
using System;

namespace GALVETIX.Audio.Acelp
{
	/// <summary>
	/// ACELP decoder: 18 bytes to 480 PCM bytes per 30 ms frame.
	/// </summary>
	internal class AudioDecoderAcelp : AudioDecoder
	{
		private const int PCM_FRAME = 480;
		private const int ACELP_FRAME = 18;

		private global::Acelp.AcelpDecoder m_decoder;

		public AudioDecoderAcelp(AudioCodecInfo codec)
			: base(codec)
		{
		}

		protected internal override void Alloc()
		{
			m_decoder = new global::Acelp.AcelpDecoder();
		}

		public override byte[] Decode(byte[] data)
		{
			// Trailing bytes short of a whole frame are dropped: 40 bytes give 2 frames and 960
			// PCM bytes.
			int count = data.Length / ACELP_FRAME;
			byte[] ret = new byte[count * PCM_FRAME];
			for (int i = 0; i < count; i++)
			{
				Buffer.BlockCopy(m_decoder.Decode(data, i * ACELP_FRAME), 0, ret, i * PCM_FRAME, PCM_FRAME);
			}
			return ret;
		}
	}
}
