using System;

namespace GALVETIX.Audio.AudioSes
{
	/// <summary>
	/// AMBE encoder through AudioSesManager: 320 PCM bytes to 7 bytes per 20 ms frame.
	/// </summary>
	internal class AudioEncoderAudioSes : AudioEncoder
	{
		private const int PCM_FRAME = 320;
		private const int AMBE_FRAME = 7;

		private object m_encoder;

		public AudioEncoderAudioSes()
			: base(AudioCodecInfo.Ambe)
		{
			m_encoder = AudioSesManager.AmbeEncoder_Create(AudioConfig.NCSE);
		}

		public override byte[] Encode(byte[] data)
		{
			// A partial PCM frame at the end is dropped. For example, 650 bytes make 2 frames and
			// 14 output bytes.
			int count = data.Length / PCM_FRAME;
			byte[] ret = new byte[count * AMBE_FRAME];
			// One input and one output buffer are reused for every frame, so the encoder always
			// gets fixed 320- and 7-byte blocks.
			byte[] frameIn = new byte[PCM_FRAME];
			byte[] frameOut = new byte[AMBE_FRAME];
			for (int i = 0; i < count; i++)
			{
				Buffer.BlockCopy(data, i * PCM_FRAME, frameIn, 0, PCM_FRAME);
				AudioSesManager.AmbeEncoder_Encode(m_encoder, frameIn, frameOut);
				Buffer.BlockCopy(frameOut, 0, ret, i * AMBE_FRAME, AMBE_FRAME);
			}
			return ret;
		}

		public override void Dispose()
		{
			// The null check makes a repeated Dispose do nothing.
			if (m_encoder != null)
			{
				AudioSesManager.AmbeEncoder_Delete(m_encoder);
				m_encoder = null;
			}
		}
	}
}
