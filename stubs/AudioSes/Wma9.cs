// Stand-in for AudioSes32.dll, the AMBE coder GALVETIX.Audio's AudioSesManager loads by reflection
// (Wma9Clr.Wma9Mode, Wma9DecoderConf, Wma9Decoder, Wma9EncoderConf, Wma9Encoder; only the members it calls).
// 20 ms frames: 320 bytes of 16-bit LE PCM at 8 kHz <-> 7 bytes (49 bits, MSB first). The coding is the
// DSPINI res1033 stand-in's (stubs/Dspini, libres1033.so), so both paths share one vocoder.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Wma9Clr
{
	public enum Wma9Mode
	{
		None = 0,
		Ambe = 1
	}

	public class Wma9DecoderConf
	{
		public Wma9DecoderConf(Wma9Mode mode)
		{
			Mode = mode;
			GainPercentage = 100;
		}

		public Wma9Mode Mode { get; private set; }

		/// <summary>Gain of the decoded speech in percent (100 leaves it as it is).</summary>
		public short GainPercentage { get; set; }
	}

	public class Wma9EncoderConf
	{
		public Wma9EncoderConf(Wma9Mode mode)
		{
			Mode = mode;
			NoiseSuppresionGain = 100;
		}

		public Wma9Mode Mode { get; private set; }

		public bool NoiseSuppresion { get; set; }

		/// <summary>200 (strongest) .. 60 (weakest) as AudioSesManager sets it.</summary>
		public short NoiseSuppresionGain { get; set; }

		/// <summary>The shared vocoder always codes steady tones as tone frames.</summary>
		public bool ToneDetection { get; set; }
	}

	public class Wma9Encoder : IDisposable
	{
		private NativeState m_state;
		private readonly short[] m_pcm = new short[Res1033.FrameSamples];
		private readonly byte[] m_bits = new byte[Res1033.FrameBits];

		public Wma9Encoder(Wma9EncoderConf conf)
		{
			if (conf == null || conf.Mode != Wma9Mode.Ambe)
			{
				throw new ArgumentException("Only Wma9Mode.Ambe is supported");
			}
			short ncse = 0;
			if (conf.NoiseSuppresion)
			{
				int gain = conf.NoiseSuppresionGain;
				ncse = (short)(gain >= 180 ? 1 : gain >= 140 ? 2 : gain >= 110 ? 3 : gain >= 80 ? 4 : 5);
			}
			m_state = NativeState.Get(Res1033.EncoderStateBytes);
			Res1033.DSPINI_DMR_Encoder_Init(m_state.Pointer, 0, ncse);
		}

		/// <summary>length PCM bytes (a whole frame, 320) to 7 bytes in output.</summary>
		public int EncodeBlock(byte[] input, int length, byte[] output)
		{
			if (m_state == null)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
			if (length != Res1033.FrameSamples * 2 || input.Length < length || output.Length < Res1033.FrameBytes)
			{
				throw new ArgumentException("A frame is 320 PCM bytes to 7 bytes");
			}
			Buffer.BlockCopy(input, 0, m_pcm, 0, length);
			Res1033.DSPINI_DMR_Voc_Enc(m_state.Pointer, m_pcm, m_bits);
			Array.Clear(output, 0, Res1033.FrameBytes);
			for (int i = 0; i < Res1033.FrameBits; i++)
			{
				if (m_bits[i] != 0)
				{
					output[i / 8] |= (byte)(0x80 >> (i % 8));
				}
			}
			return Res1033.FrameBytes;
		}

		public void Dispose()
		{
			if (m_state != null)
			{
				m_state.Release();
				m_state = null;
			}
		}
	}

	public class Wma9Decoder : IDisposable
	{
		private NativeState m_state;
		private readonly short m_gain;
		private readonly short[] m_pcm = new short[Res1033.FrameSamples];
		private readonly byte[] m_bits = new byte[Res1033.FrameBits];

		public Wma9Decoder(Wma9DecoderConf conf)
		{
			if (conf == null || conf.Mode != Wma9Mode.Ambe)
			{
				throw new ArgumentException("Only Wma9Mode.Ambe is supported");
			}
			m_gain = conf.GainPercentage;
			m_state = NativeState.Get(Res1033.DecoderStateBytes);
			Res1033.DSPINI_DMR_Decoder_Init(m_state.Pointer, 0);
		}

		/// <summary>length coded bytes (a whole frame, 7) to 320 PCM bytes in output.</summary>
		public int DecodeBlock(byte[] input, int length, byte[] output)
		{
			if (m_state == null)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
			if (length != Res1033.FrameBytes || input.Length < length || output.Length < Res1033.FrameSamples * 2)
			{
				throw new ArgumentException("A frame is 7 bytes to 320 PCM bytes");
			}
			for (int i = 0; i < Res1033.FrameBits; i++)
			{
				m_bits[i] = (byte)((input[i / 8] >> (7 - i % 8)) & 1);
			}
			Res1033.DSPINI_DMR_Voc_Dec(m_state.Pointer, m_bits, m_pcm);
			if (m_gain != 100)
			{
				for (int i = 0; i < m_pcm.Length; i++)
				{
					m_pcm[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, m_pcm[i] * m_gain / 100));
				}
			}
			Buffer.BlockCopy(m_pcm, 0, output, 0, Res1033.FrameSamples * 2);
			return Res1033.FrameSamples * 2;
		}

		public void Dispose()
		{
			if (m_state != null)
			{
				m_state.Release();
				m_state = null;
			}
		}
	}

	/// <summary>
	/// A zeroed native state block for res1033. res1033 has no call that frees its state (Init again frees the old),
	/// so released blocks are kept and handed out again.
	/// </summary>
	internal sealed class NativeState
	{
		private static readonly List<NativeState> s_free = new List<NativeState>();

		private NativeState(int size)
		{
			Size = size;
			Pointer = Marshal.AllocHGlobal(size);
			Marshal.Copy(new byte[size], 0, Pointer, size);
		}

		public IntPtr Pointer { get; private set; }

		public int Size { get; private set; }

		public static NativeState Get(int size)
		{
			lock (s_free)
			{
				int idx = s_free.FindIndex(item => item.Size == size);
				if (idx >= 0)
				{
					var ret = s_free[idx];
					s_free.RemoveAt(idx);
					return ret;
				}
			}
			return new NativeState(size);
		}

		public void Release()
		{
			lock (s_free)
			{
				s_free.Add(this);
			}
		}
	}

	internal static class Res1033
	{
		public const int FrameSamples = 160;
		public const int FrameBits = 49;
		public const int FrameBytes = 7;
		public const int EncoderStateBytes = 7924;
		public const int DecoderStateBytes = 3608;

		[DllImport("res1033", CallingConvention = CallingConvention.Cdecl)]
		public static extern void DSPINI_DMR_Encoder_Init(IntPtr encstate, short agc, short ncse);

		[DllImport("res1033", CallingConvention = CallingConvention.Cdecl)]
		public static extern short DSPINI_DMR_Voc_Enc(IntPtr encstate, short[] speech, [Out] byte[] bits);

		[DllImport("res1033", CallingConvention = CallingConvention.Cdecl)]
		public static extern void DSPINI_DMR_Decoder_Init(IntPtr decstate, short sd);

		[DllImport("res1033", CallingConvention = CallingConvention.Cdecl)]
		public static extern short DSPINI_DMR_Voc_Dec(IntPtr decstate, byte[] bits, [Out] short[] speech);
	}
}
