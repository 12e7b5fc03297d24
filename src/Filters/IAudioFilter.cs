namespace GALVETIX.Audio.Filters
{
	/// <summary>
	/// Filter of PCM 16 bit data.
	/// </summary>
	public interface IAudioFilter
	{
		/// <summary>
		/// Filters the data in place.
		/// </summary>
		void Filter(int sampleRate, byte[] data);

		/// <summary>
		/// Forgets the state.
		/// </summary>
		void Reset();
	}
}
