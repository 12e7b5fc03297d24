/*
 * Compresses 16-bit little-endian PCM to one G.711 byte per sample with NAudio, A-law for the PCMA
 * codec id and µ-law for any other.
 */
using System;
using NAudio.Codecs;

namespace GALVETIX.Audio.G711
{
	/// <summary>
	/// G.711 encoder: A-law for PCMA, µ-law for PCMU.
	/// </summary>
	internal class AudioEncoderG711 : AudioEncoder
	{
		public AudioEncoderG711(AudioCodecInfo codec)
			: base(codec)
		{
		}

		public override byte[] Encode(byte[] data)
		{
			// An odd trailing byte is dropped: 5 bytes give 2 samples and 2 output bytes.
			byte[] ret = new byte[data.Length / 2];
			bool alaw = Codec.Id == AudioCodecInfo.C_PCMA_CODEC;
			for (int i = 0; i < ret.Length; i++)
			{
				short s = BitConverter.ToInt16(data, i * 2);
				ret[i] = alaw ? ALawEncoder.LinearToALawSample(s) : MuLawEncoder.LinearToMuLawSample(s);
			}
			return ret;
		}
	}
}
