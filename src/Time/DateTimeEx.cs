/*
 * Wraps a tick count of the local wall clock so instants can be compared and subtracted; every
 * operator and Equals work on the raw ticks alone, so equality and hashing agree.
 */
using System;

namespace GALVETIX.Time
{
	/// <summary>
	/// Point of time in ticks of the local clock.
	/// </summary>
	public struct DateTimeEx
	{
		private readonly long m_ticks;

		public DateTimeEx(long ticks)
		{
			m_ticks = ticks;
		}

		public static DateTimeEx Now
		{
			// Local time, so a clock change or a daylight-saving shift moves the ticks, and a
			// difference taken across it is off by that amount.
			get { return new DateTimeEx(DateTime.Now.Ticks); }
		}

		public static DateTimeEx MinValue
		{
			get { return new DateTimeEx(DateTime.MinValue.Ticks); }
		}

		public long Ticks
		{
			get { return m_ticks; }
		}

		/// <summary>
		/// The tick gap as a TimeSpan, negative when a is earlier: ticks 30 minus 10 give 20 ticks,
		/// which is 2 microseconds.
		/// </summary>
		public static TimeSpan operator -(DateTimeEx a, DateTimeEx b) { return new TimeSpan(a.m_ticks - b.m_ticks); }
		public static bool operator <(DateTimeEx a, DateTimeEx b) { return a.m_ticks < b.m_ticks; }
		public static bool operator >(DateTimeEx a, DateTimeEx b) { return a.m_ticks > b.m_ticks; }
		public static bool operator <=(DateTimeEx a, DateTimeEx b) { return a.m_ticks <= b.m_ticks; }
		public static bool operator >=(DateTimeEx a, DateTimeEx b) { return a.m_ticks >= b.m_ticks; }
		public static bool operator ==(DateTimeEx a, DateTimeEx b) { return a.m_ticks == b.m_ticks; }
		public static bool operator !=(DateTimeEx a, DateTimeEx b) { return a.m_ticks != b.m_ticks; }

		public override bool Equals(object obj)
		{
			return obj is DateTimeEx && ((DateTimeEx)obj).m_ticks == m_ticks;
		}

		public override int GetHashCode()
		{
			return m_ticks.GetHashCode();
		}
	}
}
