using System;
using System.Collections.Generic;

namespace GALVETIX.Audio.Utils
{
	/// <summary>
	/// Queued stream with support duration of data.
	/// </summary>
	internal class QueuedStream
	{
		/// <summary>
		/// Queue.
		/// </summary>
		private Queue<byte[]> m_queue = new Queue<byte[]>();
		/// <summary>
		/// Sync root.
		/// </summary>
		private object m_syncRoot = new object();

		/// <summary>
		/// hold last queued frame data values
		/// </summary>
		private byte[] m_lastData;
		/// <summary>
		/// holds the last index read in the m_lastData frame data block
		/// </summary>
		private int m_lastOffset;

		/// <summary>
		/// Length.
		/// </summary>
		private int m_length;


		/// <summary>
		/// The actual size of data in stream.
		/// </summary>
		public int Length
		{
			get { lock (m_syncRoot) { return m_length; } }
		}


		/// <summary>
		/// Reset queue
		/// </summary>
		public void Clear()
		{
			lock (m_syncRoot)
			{
				m_queue.Clear();
				m_lastData = null;
				m_lastOffset = 0;
				m_length = 0;
			}
		}

		/// <summary>
		/// Write data.
		/// </summary>
		/// <param name="data">Dato to write.</param>
		public void Write(byte[] data)
		{
			// A null array is ignored. An empty one is queued, and the next Read drops it without
			// returning any bytes from it.
			if (data == null)
			{
				return;
			}

			lock (m_syncRoot)
			{
				// The array is queued by reference, not copied, so any later change the caller
				// makes to it shows up in what Read returns.
				m_queue.Enqueue(data);
				m_length += data.Length;
			}
		}

		/// <summary>
		/// Read data.
		/// </summary>
		/// <param name="len">Data size.</param>
		/// <returns>Data.</returns>
		public byte[] Read(int len)
		{
			// The result is always len bytes, and any part not filled from the queue stays zero.
			// Example: chunks of 3 and 5 bytes then Read(6) give all 3 bytes, then 3 of the 5;
			// m_lastOffset ends at 3 and Length at 2.
			byte[] result = new byte[len];
			lock (m_syncRoot)
			{
				int copied = 0;
				while (copied < len)
				{
					if (m_lastData != null)
					{
						// Takes whichever is smaller: what the request still needs, or what is
						// left of the current chunk.
						int count = Math.Min(len - copied, m_lastData.Length - m_lastOffset);
						Buffer.BlockCopy(m_lastData, m_lastOffset, result, copied, count);
						m_lastOffset += count;
						// A used-up chunk is let go so that the next pass dequeues the following
						// one.
						if (m_lastOffset >= m_lastData.Length)
						{
							m_lastData = null;
							m_lastOffset = 0;
						}
						copied += count;
						m_length -= count;
					}
					if (copied < len)
					{
						// With nothing left queued the loop stops, and the rest of result stays
						// zero.
						if (m_queue.Count <= 0)
						{
							break;
						}
						m_lastData = m_queue.Dequeue();
						m_lastOffset = 0;
					}
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Queued stream with support duration of data.
	/// </summary>
	internal class QueuedStreamTimestamp
	{
		/// <summary>
		/// Queue.
		/// </summary>
		private Queue<byte[]> m_queue = new Queue<byte[]>();
		/// <summary>
		/// Sync root.
		/// </summary>
		private object m_syncRoot = new object();

		/// <summary>
		/// Current ducration.
		/// </summary>
		TimeSpan m_durationCurr = TimeSpan.Zero;
		/// <summary>
		/// First ducration.
		/// </summary>
		TimeSpan m_durationFirst = TimeSpan.Zero;

		/// <summary>
		/// hold last queued frame data values
		/// </summary>
		private byte[] m_lastData;
		/// <summary>
		/// holds the last index read in the m_lastData frame data block
		/// </summary>
		private int m_lastOffset;

		/// <summary>
		/// Length.
		/// </summary>
		private int m_length;


		/// <summary>
		/// The actual size of data in stream.
		/// </summary>
		public int Length
		{
			get { lock (m_syncRoot) { return m_length; } }
		}


		/// <summary>
		/// Reset queue
		/// </summary>
		public void Clear()
		{
			lock (m_syncRoot)
			{
				m_queue.Clear();
				m_lastData = null;
				m_lastOffset = 0;
				m_length = 0;

				m_durationCurr = TimeSpan.Zero;
				m_durationFirst = TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Write data.
		/// </summary>
		/// <param name="duration">Duration.</param>
		/// <param name="data">Dato to write.</param>
		public void Write(TimeSpan duration, byte[] data)
		{
			if (data == null)
			{
				return;
			}

			lock (m_syncRoot)
			{
				// A gap of more than six frames after the write position drops everything queued
				// and restarts both times at duration. The casts truncate the gap to whole
				// milliseconds.
				if ((int)(duration - m_durationCurr).TotalMilliseconds > AudioConfig.FrameSizeMs * 6)
				{
					m_queue.Clear();
					m_lastData = null;
					m_lastOffset = 0;
					m_length = 0;

					m_durationCurr = duration;
					m_durationFirst = duration;
				}
				else if ((int)(duration - m_durationCurr).TotalMilliseconds > AudioConfig.FrameSizeMs * 2)
				{
					// A gap of more than two frames is filled with zero bytes, 16 per millisecond,
					// so a 50 ms gap gives 800 bytes. A smaller gap, or a duration earlier than
					// m_durationCurr, appends data with no fill.
					byte[] blank = new byte[16 * (int)(duration - m_durationCurr).TotalMilliseconds];
					m_queue.Enqueue(blank);
					m_length += blank.Length;

					m_durationCurr = duration;
				}

				m_queue.Enqueue(data);
				m_length += data.Length;

				// This is integer division: a 100-byte chunk moves the write position by 6 ms, not
				// 6.25.
				m_durationCurr += TimeSpan.FromMilliseconds(data.Length / 16);

				// Keeps the span from the oldest unread byte to the write position at 2000 ms or
				// less. Each pass drops 16 * FrameSizeMs bytes, which is FrameSizeMs milliseconds,
				// and moves the start by one frame.
				while ((m_durationCurr - m_durationFirst).TotalMilliseconds > 2000)
				{
					readEx(2 * AudioConfig.FrameSizeMs * 8);
					m_durationFirst += TimeSpan.FromMilliseconds(AudioConfig.FrameSizeMs);
					// If fewer bytes were queued than the times imply, the write position is
					// pulled up so that it never lies before the start.
					if (m_durationCurr < m_durationFirst)
					{
						m_durationCurr = m_durationFirst;
					}
				}
			}
		}

		/// <summary>
		/// Read audio data.
		/// </summary>
		/// <param name="duration">Duration.</param>
		/// <param name="len">Count of bytes to read.</param>
		/// <returns>Audio data.</returns>
		public byte[] Read(TimeSpan duration, int len)
		{
			lock (m_syncRoot)
			{
				// Drops data a frame at a time until the start is no more than two frames before
				// duration.
				while ((duration - m_durationFirst).TotalMilliseconds > AudioConfig.FrameSizeMs * 2)
				{
					readEx(2 * AudioConfig.FrameSizeMs * 8);
					m_durationFirst += TimeSpan.FromMilliseconds(AudioConfig.FrameSizeMs);
					if (m_durationCurr < m_durationFirst)
					{
						m_durationCurr = m_durationFirst;
					}
				}

				// Always returns len bytes, zero past what was queued. The start moves by len/16
				// ms whether or not that many bytes were there.
				byte[] data = readEx(len);

				m_durationFirst += TimeSpan.FromMilliseconds(len / 16);
				if (m_durationCurr < m_durationFirst)
				{
					m_durationCurr = m_durationFirst;
				}
				
				return data;
			}
		}

		/// <summary>
		/// Walks the chunks the same way QueuedStream.Read does. Callers hold m_syncRoot.
		/// </summary>
		private byte[] readEx(int len)
		{
			byte[] result = new byte[len];
			int copied = 0;
			while (copied < len)
			{
				if (m_lastData != null)
				{
					int count = Math.Min(len - copied, m_lastData.Length - m_lastOffset);
					Buffer.BlockCopy(m_lastData, m_lastOffset, result, copied, count);
					m_lastOffset += count;
					if (m_lastOffset >= m_lastData.Length)
					{
						m_lastData = null;
						m_lastOffset = 0;
					}
					copied += count;
					m_length -= count;
				}
				if (copied < len)
				{
					if (m_queue.Count <= 0)
					{
						break;
					}
					m_lastData = m_queue.Dequeue();
					m_lastOffset = 0;
				}
			}
			return result;
		}
	}
}
