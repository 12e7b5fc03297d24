using System;

namespace GALVETIX.Audio.AudioSes
{
	/// <summary>
	/// AMBE decoder through AudioSesManager: 7 bytes to 320 PCM bytes per 20 ms frame.
	/// </summary>
	internal class AudioDecoderAudioSes : AudioDecoder
	{
		private const int PCM_FRAME = 320;
		private const int AMBE_FRAME = 7;

		private object m_decoder;

		public AudioDecoderAudioSes()
			: base(AudioCodecInfo.Ambe)
		{
			m_decoder = AudioSesManager.AmbeDecoder_Create(AudioConfig.AGC);
		}

		public override byte[] Decode(byte[] data)
		{
			// Trailing bytes short of a full 7-byte frame are dropped, and input under 7 bytes
			// gives an empty array. For example, 23 bytes make 3 frames and 960 PCM bytes.
			int count = data.Length / AMBE_FRAME;
			byte[] ret = new byte[count * PCM_FRAME];
			// One input and one output buffer are reused for every frame, so the decoder always
			// gets fixed 7- and 320-byte blocks.
			byte[] frameIn = new byte[AMBE_FRAME];
			byte[] frameOut = new byte[PCM_FRAME];
			for (int i = 0; i < count; i++)
			{
				Buffer.BlockCopy(data, i * AMBE_FRAME, frameIn, 0, AMBE_FRAME);
				AudioSesManager.AmbeDecoder_Decode(m_decoder, frameIn, frameOut);
				Buffer.BlockCopy(frameOut, 0, ret, i * PCM_FRAME, PCM_FRAME);
			}
			return ret;
		}

		public override void Dispose()
		{
			// The null check makes a repeated Dispose do nothing.
			if (m_decoder != null)
			{
				AudioSesManager.AmbeDecoder_Delete(m_decoder);
				m_decoder = null;
			}
		}
	}
}
