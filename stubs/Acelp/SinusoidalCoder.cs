// Stand-in vocoder core shared by the ACELP stand-in (Acelp.dll) and the G.729 stand-in (GroovyCodecs.dll).
// It is neither ACELP nor G.729: a plain sinusoidal coder with their frame sizes. Each frame of 16-bit PCM at 8 kHz
// is fitted by a few sinusoids (greedy choice of the strongest frequency, then least squares over the frame);
// frequency (9 bits, 7.8125 Hz steps), amplitude (6 bits, 1.5 dB steps) and phase (5 bits) of each fill the frame's
// bytes, and the decoder sums the sinusoids again.
using System;

namespace Vocoder
{
	internal sealed class SinusoidalCoder
	{
		private const int C_FREQ_BITS = 9;
		private const int C_AMP_BITS = 6;
		private const int C_PHASE_BITS = 5;
		private const int C_SINE_BITS = C_FREQ_BITS + C_AMP_BITS + C_PHASE_BITS;
		private const int C_GRID = 2 << C_FREQ_BITS;            // cos(2*pi*k*n/C_GRID): bin k is k*8000/1024 Hz
		private const int C_BINS = 1 << C_FREQ_BITS;            // bins 0..511: 0..4000 Hz
		private const int C_PHASES = 1 << C_PHASE_BITS;

		private static readonly double[] s_cos = makeTable(0);
		private static readonly double[] s_sin = makeTable(Math.PI / 2);

		private readonly int m_samples;
		private readonly int m_bytes;
		private readonly int m_sines;
		private readonly int m_minDistance;

		public SinusoidalCoder(int frameSamples, int frameBytes)
		{
			m_samples = frameSamples;
			m_bytes = frameBytes;
			m_sines = frameBytes * 8 / C_SINE_BITS;
			// two sinusoids closer than the frame can tell apart are not chosen both
			m_minDistance = (C_GRID + frameSamples - 1) / frameSamples;
		}

		public int FrameSamples { get { return m_samples; } }

		public int FrameBytes { get { return m_bytes; } }

		/// <summary>frameSamples 16-bit LE samples at offset -> frameBytes bytes</summary>
		public byte[] Encode(byte[] pcm, int offset)
		{
			if (pcm == null)
				throw new ArgumentNullException("pcm");
			if (offset < 0 || offset + m_samples * 2 > pcm.Length)
				throw new ArgumentOutOfRangeException("offset");

			double[] x = new double[m_samples];
			double energy = 0;
			for (int n = 0; n < m_samples; n++)
			{
				x[n] = (short)(pcm[offset + 2 * n] | (pcm[offset + 2 * n + 1] << 8));
				energy += x[n] * x[n];
			}

			int[] bins = new int[m_sines];
			double[] coef = new double[0];
			int count = 0;
			double[] residual = (double[])x.Clone();
			while (count < m_sines && energy > m_samples * 0.25)
			{
				int bin = strongestBin(residual, bins, count);
				if (bin < 0)
					break;
				bins[count++] = bin;
				coef = fit(x, bins, count);
				energy = 0;
				for (int n = 0; n < m_samples; n++)
				{
					residual[n] = x[n] - synth(coef, bins, count, n);
					energy += residual[n] * residual[n];
				}
			}

			BitWriter writer = new BitWriter(m_bytes);
			for (int i = 0; i < count; i++)
			{
				// a*cos(wn) + b*sin(wn) = A*cos(wn + phi), a = A*cos(phi), b = -A*sin(phi)
				double a = coef[2 * i], b = coef[2 * i + 1];
				double amp = Math.Sqrt(a * a + b * b);
				int ampCode = amp < 1 ? 0 : Math.Min((1 << C_AMP_BITS) - 1, (int)Math.Round(Math.Log(amp, 2) * 4) + 1);
				int phaseCode = (int)Math.Round(Math.Atan2(-b, a) / (2 * Math.PI) * C_PHASES);
				phaseCode = ((phaseCode % C_PHASES) + C_PHASES) % C_PHASES;
				writer.Write(bins[i], C_FREQ_BITS);
				writer.Write(ampCode, C_AMP_BITS);
				writer.Write(phaseCode, C_PHASE_BITS);
			}
			return writer.Data;
		}

		/// <summary>frameBytes bytes at offset -> frameSamples 16-bit LE samples</summary>
		public byte[] Decode(byte[] data, int offset)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (offset < 0 || offset + m_bytes > data.Length)
				throw new ArgumentOutOfRangeException("offset");

			double[] y = new double[m_samples];
			BitReader reader = new BitReader(data, offset);
			for (int i = 0; i < m_sines; i++)
			{
				int bin = reader.Read(C_FREQ_BITS);
				int ampCode = reader.Read(C_AMP_BITS);
				int phaseCode = reader.Read(C_PHASE_BITS);
				if (ampCode == 0)
					continue;
				double amp = Math.Pow(2, (ampCode - 1) / 4.0);
				double phase = 2 * Math.PI * phaseCode / C_PHASES;
				double w = 2 * Math.PI * bin / C_GRID;
				for (int n = 0; n < m_samples; n++)
					y[n] += amp * Math.Cos(w * n + phase);
			}

			byte[] pcm = new byte[m_samples * 2];
			for (int n = 0; n < m_samples; n++)
			{
				int s = (int)Math.Round(y[n]);
				s = s > short.MaxValue ? short.MaxValue : (s < short.MinValue ? short.MinValue : s);
				pcm[2 * n] = (byte)s;
				pcm[2 * n + 1] = (byte)(s >> 8);
			}
			return pcm;
		}

		private int strongestBin(double[] residual, int[] bins, int count)
		{
			double[] re = new double[C_GRID];
			double[] im = new double[C_GRID];
			Array.Copy(residual, re, m_samples);
			fft(re, im);

			int best = -1;
			double bestPower = 0;
			for (int k = 0; k < C_BINS; k++)
			{
				bool near = false;
				for (int i = 0; i < count && !near; i++)
					near = Math.Abs(bins[i] - k) < m_minDistance;
				double power = re[k] * re[k] + im[k] * im[k];
				if (!near && power > bestPower)
				{
					bestPower = power;
					best = k;
				}
			}
			return best;
		}

		/// <summary>In-place radix-2 FFT of C_GRID points</summary>
		private static void fft(double[] re, double[] im)
		{
			for (int i = 1, j = 0; i < C_GRID; i++)
			{
				int bit = C_GRID >> 1;
				for (; (j & bit) != 0; bit >>= 1)
					j ^= bit;
				j |= bit;
				if (i < j)
				{
					double t = re[i]; re[i] = re[j]; re[j] = t;
					t = im[i]; im[i] = im[j]; im[j] = t;
				}
			}
			for (int len = 2; len <= C_GRID; len <<= 1)
			{
				int step = C_GRID / len;
				for (int start = 0; start < C_GRID; start += len)
					for (int k = 0; k < len / 2; k++)
					{
						double wr = s_cos[k * step], wi = -s_sin[k * step];
						int a = start + k, b = a + len / 2;
						double tr = re[b] * wr - im[b] * wi;
						double ti = re[b] * wi + im[b] * wr;
						re[b] = re[a] - tr;
						im[b] = im[a] - ti;
						re[a] += tr;
						im[a] += ti;
					}
			}
		}

		/// <summary>Least squares: x ~ sum a_i*cos(w_i n) + b_i*sin(w_i n); returns a_0, b_0, a_1, b_1...</summary>
		private double[] fit(double[] x, int[] bins, int count)
		{
			int m = 2 * count;
			double[][] basis = new double[m][];
			for (int i = 0; i < count; i++)
			{
				basis[2 * i] = new double[m_samples];
				basis[2 * i + 1] = new double[m_samples];
				for (int n = 0; n < m_samples; n++)
				{
					int idx = (bins[i] * n) & (C_GRID - 1);
					basis[2 * i][n] = s_cos[idx];
					basis[2 * i + 1][n] = s_sin[idx];
				}
			}

			double[,] g = new double[m, m + 1];
			for (int r = 0; r < m; r++)
			{
				for (int c = 0; c < m; c++)
				{
					double sum = 0;
					for (int n = 0; n < m_samples; n++)
						sum += basis[r][n] * basis[c][n];
					g[r, c] = sum;
				}
				double rhs = 0;
				for (int n = 0; n < m_samples; n++)
					rhs += basis[r][n] * x[n];
				g[r, m] = rhs;
				g[r, r] += 1e-6 * m_samples;    // keeps sin(0*n) and near-equal columns solvable
			}

			// Gauss-Jordan with partial pivoting
			for (int c = 0; c < m; c++)
			{
				int pivot = c;
				for (int r = c + 1; r < m; r++)
					if (Math.Abs(g[r, c]) > Math.Abs(g[pivot, c]))
						pivot = r;
				for (int k = 0; k <= m; k++)
				{
					double t = g[c, k];
					g[c, k] = g[pivot, k];
					g[pivot, k] = t;
				}
				for (int r = 0; r < m; r++)
				{
					if (r == c || g[r, c] == 0)
						continue;
					double f = g[r, c] / g[c, c];
					for (int k = c; k <= m; k++)
						g[r, k] -= f * g[c, k];
				}
			}

			double[] coef = new double[m];
			for (int r = 0; r < m; r++)
				coef[r] = g[r, m] / g[r, r];
			return coef;
		}

		private static double synth(double[] coef, int[] bins, int count, int n)
		{
			double sum = 0;
			for (int i = 0; i < count; i++)
			{
				int idx = (bins[i] * n) & (C_GRID - 1);
				sum += coef[2 * i] * s_cos[idx] + coef[2 * i + 1] * s_sin[idx];
			}
			return sum;
		}

		private static double[] makeTable(double shift)
		{
			double[] table = new double[C_GRID];
			for (int i = 0; i < C_GRID; i++)
				table[i] = Math.Cos(2 * Math.PI * i / C_GRID - shift);
			return table;
		}

		private sealed class BitWriter
		{
			private readonly byte[] m_data;
			private int m_bit;

			public BitWriter(int bytes)
			{
				m_data = new byte[bytes];
			}

			public byte[] Data { get { return m_data; } }

			public void Write(int value, int bits)
			{
				for (int i = bits - 1; i >= 0; i--, m_bit++)
					if (((value >> i) & 1) != 0)
						m_data[m_bit >> 3] |= (byte)(0x80 >> (m_bit & 7));
			}
		}

		private sealed class BitReader
		{
			private readonly byte[] m_data;
			private readonly int m_offset;
			private int m_bit;

			public BitReader(byte[] data, int offset)
			{
				m_data = data;
				m_offset = offset;
			}

			public int Read(int bits)
			{
				int value = 0;
				for (int i = 0; i < bits; i++, m_bit++)
					value = (value << 1) | ((m_data[m_offset + (m_bit >> 3)] >> (7 - (m_bit & 7))) & 1);
				return value;
			}
		}
	}
}
