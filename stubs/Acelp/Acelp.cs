// Stand-in for the ACELP vocoder library behind GALVETIX.Audio's AudioEncoderAcelp/AudioDecoderAcelp:
// 30 ms frames, 240 samples (480 bytes of 16-bit LE PCM at 8 kHz) <-> 18 bytes. Not ACELP: the shared
// sinusoidal coder (SinusoidalCoder.cs) with ACELP's frame sizes.
using System;
using Vocoder;

namespace Acelp
{
	public sealed class AcelpEncoder
	{
		public const int FrameBytes = 18;
		public const int FrameSamples = 240;

		private readonly SinusoidalCoder m_coder = new SinusoidalCoder(FrameSamples, FrameBytes);

		/// <summary>480 PCM bytes at offset -> 18 bytes</summary>
		public byte[] Encode(byte[] pcm, int offset)
		{
			return m_coder.Encode(pcm, offset);
		}
	}

	public sealed class AcelpDecoder
	{
		private readonly SinusoidalCoder m_coder = new SinusoidalCoder(AcelpEncoder.FrameSamples, AcelpEncoder.FrameBytes);

		/// <summary>18 bytes at offset -> 480 PCM bytes</summary>
		public byte[] Decode(byte[] data, int offset)
		{
			return m_coder.Decode(data, offset);
		}
	}
}
