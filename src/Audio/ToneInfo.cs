namespace GALVETIX.Audio
{
	/// <summary>
	/// Tone signals for ToneGenerator.GetAudio.
	/// </summary>
	public static class ToneInfo
	{
		/// <summary>
		/// One signal: single tone (Frequency2 below 100 Hz) or dual tone, then a pause.
		/// </summary>
		public class SignalInfo
		{
			/// <summary>First frequency, Hz.</summary>
			public int Frequency1 { get; set; }
			/// <summary>Second frequency, Hz.</summary>
			public int Frequency2 { get; set; }
			/// <summary>Duration, ms.</summary>
			public int Duration { get; set; }
			/// <summary>Pause after the signal, ms.</summary>
			public int Pause { get; set; }
		}
	}
}
