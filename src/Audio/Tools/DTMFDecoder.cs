/*
 * Detects keypad tones in 16-bit little-endian PCM by measuring the energy at the four row and
 * four column frequencies with the Goertzel algorithm. Each 60 ms block of samples is decoded to
 * one keypad character. Init must run first: it derives the block length and PCM codec from the
 * sample rate, then calls Reset to build the state for the current mode. DMR mode runs the filters
 * incrementally and checks energy ratios between row and column, while PCM mode buffers a whole
 * block and applies a fixed threshold. DecodeAndCache adds buffering: it holds recent frames, and
 * once a tone has been seen and has then stopped, it decodes all the held audio again from a clean
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GALVETIX.Audio
{
	public class DTMFDecoder: IDisposable
	{
		public enum DecoderModes
		{
			DMR,
			PCM,
		}

		private const int C_FCOUNT   = 8;
		/// <summary>
		/// Block length in milliseconds; each block yields at most one character.
		/// </summary>
		private const int C_DURATION = 60;
		/// <summary>
		/// The first four entries are row tones and the last four are column tones; the keypad
		/// lookup depends on this order.
		/// </summary>
		readonly double[] C_FREQUENCES = { 697, 770, 852, 941, 1209, 1336, 1477, 1633 };

		private DecoderModes m_mode;
		private int m_sampleCount;
		private int m_sampleProcessed;
		private int m_sampleRate;
		private bool m_dtmfDetected;
		/// <summary>
		/// A space means no current key.
		/// </summary>
		private char m_dtmfData = ' ';
		private AudioCodecInfo m_pcmCodec = AudioCodecInfo.PCM8k;

		private Queue<byte[]> m_dataQueue = new Queue<byte[]>();
		private bool m_decodeMode;
		/// <summary>
		/// Total playback time of the queued frames, kept so the queue can be trimmed to about one
		/// second.
		/// </summary>
		private TimeSpan m_queueTime = TimeSpan.Zero;
		/// <summary>
		/// Time of undetected audio since the last frame in which a tone was found; used only while
		/// in decode mode.
		/// </summary>
		private TimeSpan m_emptyTime = TimeSpan.Zero;

		public DTMFDecoder(DecoderModes mode = DecoderModes.DMR)
		{
			m_mode = mode;
		}

		public void Dispose()
		{
		}

		public int SampleRate
		{
			get
			{
				return m_sampleRate;
			}
		}

		public bool Init(int sampleRate)
		{
			// Only multiples of 8000 are accepted. At 8000 Hz a block is 8 × 60 = 480 samples; at
			// 16000 Hz it is 960.
			if(sampleRate % 8000 != 0)
			{
				return false;
			}

			m_sampleRate = sampleRate;
			m_sampleCount = (m_sampleRate / 1000) * C_DURATION;
			m_pcmCodec = AudioCodecInfo.GetBestPcmCodec(sampleRate);

			// Reset must follow the rate change, because the filter coefficients and the PCM
			// buffer size depend on m_sampleRate and m_sampleCount.
			Reset();

			return true;
		}

		public DecoderModes Mode
		{
			get
			{
				return m_mode;
			}

			set
			{
				if(m_mode != value)
				{
					m_mode = value;
					// Reset runs only on an actual change, and it also throws away any queued
					// audio.
					Reset();
				}
			}
		}

		public void Reset()
		{
			m_dtmfDetected = false;
			m_dtmfData = ' ';
			m_sampleProcessed = 0;
			// Rebuilds the state for the current mode; this must come after the sample counter is
			// cleared.
			initInternal();
			m_dataQueue.Clear();
			m_decodeMode = false;
			m_queueTime = TimeSpan.Zero;
			m_emptyTime = TimeSpan.Zero;
		}

		public string DecodeAndReset()
		{
			// Queued audio is decoded only if a tone was seen; otherwise it is simply discarded.
			if(m_decodeMode)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					byte[] buf;

					while(m_dataQueue.Count > 0)
					{
						buf = m_dataQueue.Dequeue();
						ms.Write(buf, 0, buf.Length);
					}

					// The queue is drained before Reset, because Reset clears it; the joined audio
					// is then decoded from fresh filter state.
					Reset();

					return Decode(ms.ToArray());
				}
			}

			Reset();
			return string.Empty;
		}

		public string DecodeAndCache(byte[] data)
		{
			// Null or empty input returns early and leaves the queue and timers as they were.
			if(data == null || data.Length == 0)
			{
				return string.Empty;
			}

			TimeSpan frameTime = m_pcmCodec.GetFrameTime(data);

			m_dataQueue.Enqueue(data);
			m_queueTime += frameTime;

			// The live decode here updates detector state, but its characters are not returned;
			// characters come only from the later full re-decode.
			if(!string.IsNullOrWhiteSpace(Decode(data)))
			{
				m_decodeMode = true;
				m_emptyTime = TimeSpan.Zero;
			}
			else
			{
				if(m_decodeMode)
				{
					m_emptyTime += frameTime;

					// After more than 500 ms without a tone, the whole queue, including the audio
					// before the first tone, is joined and decoded again.
					if(m_emptyTime.TotalMilliseconds > 500.0)
					{
						using(MemoryStream ms = new MemoryStream())
						{
							byte[] buf;

							while(m_dataQueue.Count > 0)
							{
								buf = m_dataQueue.Dequeue();
								ms.Write(buf, 0, buf.Length);
							}

							Reset();

							return Decode(ms.ToArray());
						}
					}
				}
				else
				{
					// While idle, the oldest frame is dropped, one per call, so the queue holds a
					// little over one second of lead-in.
					if(m_queueTime.TotalMilliseconds > 1000.0)
					{
						byte[] buf = m_dataQueue.Dequeue();
						m_queueTime -= m_pcmCodec.GetFrameTime(buf);
					}
				}
			}

			return string.Empty;
		}

		private void initInternal()
		{
			if(m_mode == DecoderModes.PCM)
			{
				initInternal_PCM();
			}
			else
			{
				initInternal_DMR();
			}
		}

		public string Decode(byte[] data)
		{
			if(m_mode == DecoderModes.PCM)
			{
				return decode_PCM(data);
			}

			return decode_DMR(data);
		}

		#region DMR
		double[] m_c                   = new double[C_FCOUNT];
		double[] m_f1                  = new double[C_FCOUNT];
		double[] m_f2                  = new double[C_FCOUNT];
		double[] m_r                   = new double[C_FCOUNT];

		private void initInternal_DMR()
		{
			Array.Clear(m_f1, 0, C_FCOUNT);
			Array.Clear(m_f2, 0, C_FCOUNT);
			Array.Clear(m_r, 0, C_FCOUNT);

			for(int n = 0; n < C_FCOUNT; ++n)
			{
				// Goertzel coefficient 2cos(2πf/fs); for 697 Hz at 8000 Hz this is about 1.708.
				m_c[n] = 2 * Math.Cos(2 * Math.PI * C_FREQUENCES[n] / m_sampleRate);
			}
		}

		private string decode_DMR(byte[] data)
		{
			string res = string.Empty;
			short sample;

			// Filter state and the sample count carry over between calls, so a block may span
			// several input buffers.
			for(int  i = 0; i < data.Length; i += 2)
			{
				sample = (short)((data[i + 1] << 8) | data[i]);

				for(int n = 0; n < C_FCOUNT; ++n)
				{
					double t = (m_c[n] * m_f1[n]) - m_f2[n] + sample;
					m_f2[n] = m_f1[n];
					m_f1[n] = t;
				}

				++m_sampleProcessed;

				if(m_sampleProcessed >= m_sampleCount)
				{
					m_sampleProcessed = 0;

					for(int n = 0; n < C_FCOUNT; ++n)
					{
						// Squared magnitude at each frequency. The filters are then zeroed so that
						// each block is measured on its own.
						m_r[n] = (m_f1[n] * m_f1[n]) + (m_f2[n] * m_f2[n]) - (m_c[n] * m_f1[n] * m_f2[n]);
						m_f1[n] = 0;
						m_f2[n] = 0;
					}

					int maxRow = 0;

					for(int n = 1; n < 4; ++n)
					{
						if(m_r[n] > m_r[maxRow])
						{
							maxRow = n;
						}
					}

					int maxCol = 4;

					for(int n = 1 + 4; n < C_FCOUNT; ++n)
					{
						if(m_r[n] > m_r[maxCol])
						{
							maxCol = n;
						}
					}

					bool detected = false;

					// Both the strongest row and the strongest column must reach 4e5 in energy.
					if(m_r[maxRow] >= 4e5 && m_r[maxCol] >= 4e5)
					{
						detected = true;
						double avg;
						int max;
						int count = 0;

						// Twist check: the weaker tone may be at most 4 dB below when the column
						// is stronger, or at most 8 dB below when the row is stronger.
						if(m_r[maxCol] > m_r[maxRow])
						{
							max = maxCol;
							if(m_r[maxRow] < m_r[maxCol] * 0.398)
							{ // 4db
								detected = false;
							}
						}
						else
						{
							max = maxRow;
							if(m_r[maxCol] < m_r[maxRow] * 0.158)
							{ // 8db
								detected = false;
							}
						}

						// if there is more than one frequency on each dimension with significant energy
						// - this couldn't be a tone

						avg = m_r[max] * 0.01; // 20db
						for(int n = 0; n < C_FCOUNT; ++n)
						{
							if(m_r[n] > avg)
							{
								++count;
							}
						}
						// Counts bins within 20 dB of the peak; the two tone bins themselves
						// count, so a third bin rejects the block.
						if(count > 2)
						{
							detected = false;
						}

						if(detected)
						{                    
							char c = ' ';

							// maxCol already lies in 4..7, so for example row 1 (770 Hz) with
							// column 5 (1336 Hz) gives 9, which is '5'.
							switch(maxRow * 4 + maxCol)
							{
							/*
							 row = 0: 1 2 3 A, col = 0: 1209, 1: 1336, 2: 1477, 3: 1633
							 row = 1: 4 5 6 B
							 row = 2: 7 8 9 C
							 row = 3: * 0 # D
							 */
								case 4: c = '1'; break;
								case 5: c = '2'; break;
								case 6: c = '3'; break;
								case 7: c = 'A'; break;
								case 8: c = '4'; break;
								case 9: c = '5'; break;
								case 10: c = '6'; break;
								case 11: c = 'B'; break;
								case 12: c = '7'; break;
								case 13: c = '8'; break;
								case 14: c = '9'; break;
								case 15: c = 'C'; break;
								case 16: c = '*'; break;
								case 17: c = '0'; break;
								case 18: c = '#'; break;
								case 19: c = 'D'; break;

								default:
									detected = false;
									break;
							}

							// A held key is reported once; it is reported again only after a block
							// without a tone or after a different key.
							if(detected && c != m_dtmfData)
							{
								m_dtmfData = c;
								m_dtmfDetected = true;

								res += m_dtmfData.ToString();
							}
						}
					}

					// When a tone ends, the state is cleared and the filters rebuilt so the next
					// press starts clean.
					if(m_dtmfDetected && !detected)
					{
						m_dtmfDetected = false;
						m_dtmfData = ' ';
						m_sampleProcessed = 0;
						initInternal_DMR();
					}
				}
			}

			return res;
		}
		#endregion
		#region PCM
		short[] m_samples = null;
		double[] m_tests = new double[C_FCOUNT];

		private void initInternal_PCM()
		{
			// Sized from m_sampleCount, so Init must have run before decode_PCM.
			m_samples = new short[m_sampleCount];
		}

		private string decode_PCM(byte[] data)
		{
			string res = string.Empty;
			int counter = 0;
			short sample;

			for(int i = 0; i < data.Length; i += 2)
			{
				sample = (short)((data[i + 1] << 8) | data[i]);

				m_samples[m_sampleProcessed] = sample;
				++m_sampleProcessed;

				if(m_sampleProcessed == m_sampleCount)
				{
					m_sampleProcessed = 0;

					for(int k = 0; k < C_FCOUNT; ++k)
					{
						m_tests[k] = calculateGoertzel(m_samples, C_FREQUENCES[k], m_sampleRate);
					}

					int row = -1;

					for(int k = 0; k < C_FCOUNT / 2; ++k)
					{
						// Fixed threshold of 5e11; two row bins above it cancel the row, so the
						// block gives no key.
						if(m_tests[k] > 5e11)
						{
							if(row < 0)
							{
								row = k;
							}
							else
							{
								row = -1;
								break;
							}
						}
					}

					int col = -1;
					for(int k = C_FCOUNT / 2; k < C_FCOUNT; ++k)
					{
						if(m_tests[k] > 5e11)
						{
							if(col < 0)
							{
								col = k;
							}
							else
							{
								col = -1;
								break;
							}
						}
					}

					if(row >= 0 && col >= 0)
					{
						char c = ' ';

						switch(row * 4 + col)
						{
							/*
							 row = 0: 1 2 3 A, col = 0: 1209, 1: 1336, 2: 1477, 3: 1633
							 row = 1: 4 5 6 B
							 row = 2: 7 8 9 C
							 row = 3: * 0 # D
							 */

							case 4: c = '1'; break;
							case 5: c = '2'; break;
							case 6: c = '3'; break;
							case 7: c = 'A'; break;
							case 8: c = '4'; break;
							case 9: c = '5'; break;
							case 10: c = '6'; break;
							case 11: c = 'B'; break;
							case 12: c = '7'; break;
							case 13: c = '8'; break;
							case 14: c = '9'; break;
							case 15: c = 'C'; break;
							case 16: c = '*'; break;
							case 17: c = '0'; break;
							case 18: c = '#'; break;
							case 19: c = 'D'; break;
						}

						// A key is emitted on the first detecting block and whenever the key
						// changes; any block without a tone clears this state.
						if(!m_dtmfDetected || c != m_dtmfData)
						{
							m_dtmfDetected = true;
							m_dtmfData = c;

							res += m_dtmfData.ToString();
						}
					}
					else
					{
						m_dtmfDetected = false;
						m_dtmfData = ' ';
					}
				}

				++counter;
			}

			return res;
		}

		public double calculateGoertzel(short[] samples, double frequency, int samplerate)
		{
			double s0;
			double s1 = 0;
			double s2 = 0;

			// Returns the squared magnitude at the frequency over the whole array, computed with
			// the standard Goertzel recursion.
			double coeff = 2 * Math.Cos(2 * Math.PI * frequency / samplerate);

			for(int i = 0; i < samples.Length; i++)
			{
				s0 = samples[i] + coeff * s1 - s2;
				s2 = s1;
				s1 = s0;
			}

			return s1 * s1 + s2 * s2 - s1 * s2 * coeff;
		}

		#endregion
	}
}
