/*
 * Encodes PCM to ACELP in 480-byte frames with one library encoder made in Alloc, which must run
 * before Encode; each frame's 18 bytes are copied in order into one array.
 */
using System;

namespace GALVETIX.Audio.Acelp
{
	/// <summary>
	/// ACELP encoder: 480 PCM bytes to 18 bytes per 30 ms frame.
	/// </summary>
	internal class AudioEncoderAcelp : AudioEncoder
	{
		private const int PCM_FRAME = 480;
		private const int ACELP_FRAME = 18;

		private global::Acelp.AcelpEncoder m_encoder;

		public AudioEncoderAcelp(AudioCodecInfo codec)
			: base(codec)
		{
		}

		protected internal override void Alloc()
		{
			m_encoder = new global::Acelp.AcelpEncoder();
		}

		public override byte[] Encode(byte[] data)
		{
			// A partial last frame is dropped: 1000 PCM bytes give 2 frames and 36 ACELP bytes.
			int count = data.Length / PCM_FRAME;
			byte[] ret = new byte[count * ACELP_FRAME];
			for (int i = 0; i < count; i++)
			{
				Buffer.BlockCopy(m_encoder.Encode(data, i * PCM_FRAME), 0, ret, i * ACELP_FRAME, ACELP_FRAME);
			}
			return ret;
		}
	}
}
