namespace GALVETIX.Audio.Dspini
{
	/// <summary>
	/// Do not use it!!!
	/// </summary>
	internal class DspiniLocker
	{
		public DspiniLocker()
		{
		}

		/// <summary>
		/// A single lock object is shared across the process; instances hold no state.
		/// </summary>
		private static object m_syncRoot = new object();
		/// <summary>
		/// Do not use it!!!
		/// </summary>
		public static object SyncRoot { get => m_syncRoot; }
	}
}
