// Stand-in for the .NET Framework's System.Speech.AudioFormat (Mono has no System.Speech):
// the output format that SpeechSynthesizer.SetOutputToAudioStream takes (PCM only; averageBytesPerSecond and blockAlign follow from the rest).
using System;

namespace System.Speech.AudioFormat
{
	public enum EncodingFormat
	{
		Pcm = 1,
	}

	public class SpeechAudioFormatInfo
	{
		public SpeechAudioFormatInfo(EncodingFormat encodingFormat, int samplesPerSecond, int bitsPerSample, int channelCount, int averageBytesPerSecond, int blockAlign, byte[] formatSpecificData)
		{
			if (encodingFormat != EncodingFormat.Pcm)
				throw new ArgumentException("Only PCM is supported", "encodingFormat");
			if (samplesPerSecond <= 0)
				throw new ArgumentOutOfRangeException("samplesPerSecond");
			if (bitsPerSample != 8 && bitsPerSample != 16)
				throw new ArgumentOutOfRangeException("bitsPerSample");
			if (channelCount <= 0)
				throw new ArgumentOutOfRangeException("channelCount");
			EncodingFormat = encodingFormat;
			SamplesPerSecond = samplesPerSecond;
			BitsPerSample = bitsPerSample;
			ChannelCount = channelCount;
		}

		public EncodingFormat EncodingFormat { get; private set; }
		public int SamplesPerSecond { get; private set; }
		public int BitsPerSample { get; private set; }
		public int ChannelCount { get; private set; }
	}
}
