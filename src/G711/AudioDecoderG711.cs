/*
 * Expands each G.711 byte to one 16-bit little-endian PCM sample through NAudio's A-law or µ-law
 * table, so the output is twice the input's length; A-law is used only when the codec id is PCMA.
 */
using NAudio.Codecs;

namespace GALVETIX.Audio.G711
{
	/// <summary>
	/// G.711 decoder: A-law for PCMA, µ-law for PCMU.
	/// </summary>
	internal class AudioDecoderG711 : AudioDecoder
	{
		public AudioDecoderG711(AudioCodecInfo codec)
			: base(codec)
		{
		}

		public override byte[] Decode(byte[] data)
		{
			byte[] ret = new byte[data.Length * 2];
			bool alaw = Codec.Id == AudioCodecInfo.C_PCMA_CODEC;
			for (int i = 0; i < data.Length; i++)
			{
				short s = alaw ? ALawDecoder.ALawToLinearSample(data[i]) : MuLawDecoder.MuLawToLinearSample(data[i]);
				ret[i * 2] = (byte)(s & 0xFF);
				ret[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
			}
			return ret;
		}
	}
}
