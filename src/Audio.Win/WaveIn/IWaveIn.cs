using System;
using GALVETIX.Audio.Filters;

namespace GALVETIX.Audio.WaveIn
{
	/// <summary>
	/// Audio recorder device.
	/// </summary>
	public interface IWaveIn : IDisposable
	{
		bool Available { get; }
		void Init(string recorderName);
		void Open();
		void Close();
		int SampleRate { get; }
		bool SamplesAvailable { get; }
		/// <summary>
		/// The implementations shown return null when closed or when no block is queued.
		/// </summary>
		byte[] GetSamples();
		IAudioFilter Filter { get; set; }
	}
}
