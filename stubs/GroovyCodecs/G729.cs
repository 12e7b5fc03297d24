// Stand-in for GroovyCodecs' G.729 codec (GroovyCodecs.G729.G729Encoder/G729Decoder) as GALVETIX.Audio's
// AudioEncoderG729/AudioDecoderG729 call it: G.729's sizes, 10 ms frames, 80 samples (160 bytes of 16-bit LE PCM
// at 8 kHz) <-> 10 bytes. Not G.729: the shared sinusoidal coder (../Acelp/SinusoidalCoder.cs) with G.729's sizes.
// The encoder takes any length: a part frame waits for the next call, Flush (on Release to the pool) drops it.
// The decoder keeps nothing between calls: whole frames in, PCM out.
using System;
using System.IO;
using Vocoder;

namespace GroovyCodecs.G729
{
	public sealed class G729Encoder
	{
		private readonly SinusoidalCoder m_coder = new SinusoidalCoder(80, 10);
		private readonly FrameQueue m_pending = new FrameQueue();

		/// <summary>16-bit PCM -> 10 bytes for each whole 160 bytes held</summary>
		public byte[] Process(byte[] pcm)
		{
			return m_pending.Process(pcm, m_coder.FrameSamples * 2, m_coder.Encode);
		}

		public void Flush()
		{
			m_pending.Clear();
		}
	}

	public sealed class G729Decoder
	{
		private readonly SinusoidalCoder m_coder = new SinusoidalCoder(80, 10);

		/// <summary>10-byte frames -> 160 bytes of 16-bit PCM each; bytes past the last whole frame are left out</summary>
		public byte[] Process(byte[] data)
		{
			byte[] input = data ?? new byte[0];
			return FrameQueue.Code(input, input.Length, m_coder.FrameBytes, m_coder.Decode);
		}
	}

	internal sealed class FrameQueue
	{
		private byte[] m_rest = new byte[0];

		public byte[] Process(byte[] data, int frameSize, Func<byte[], int, byte[]> code)
		{
			byte[] input = data ?? new byte[0];
			if (m_rest.Length > 0)
			{
				input = new byte[m_rest.Length + input.Length];
				Buffer.BlockCopy(m_rest, 0, input, 0, m_rest.Length);
				Buffer.BlockCopy(data ?? new byte[0], 0, input, m_rest.Length, input.Length - m_rest.Length);
			}

			int whole = input.Length - input.Length % frameSize;
			m_rest = new byte[input.Length - whole];
			Buffer.BlockCopy(input, whole, m_rest, 0, m_rest.Length);
			return Code(input, whole, frameSize, code);
		}

		public static byte[] Code(byte[] input, int length, int frameSize, Func<byte[], int, byte[]> code)
		{
			using (MemoryStream output = new MemoryStream())
			{
				for (int offset = 0; offset + frameSize <= length; offset += frameSize)
				{
					byte[] frame = code(input, offset);
					output.Write(frame, 0, frame.Length);
				}
				return output.ToArray();
			}
		}

		public void Clear()
		{
			m_rest = new byte[0];
		}
	}
}
