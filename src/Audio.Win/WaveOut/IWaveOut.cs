/*
 * Declares a disposable audio output device that is named, opened and closed, and plays PCM
 * samples at a given rate.
 */
using System;

namespace GALVETIX.Audio.WaveOut
{
	/// <summary>
	/// Audio player device.
	/// </summary>
	internal interface IWaveOut : IDisposable
	{
		bool Available { get; }
		void Init(string playerName);
		void Open();
		void Close();
		bool IsDataPlayed { get; }
		int SampleRate { get; }
		void PlaySamples(int sampleRate, byte[] data);
	}
}
