namespace GALVETIX.Audio
{
	/// <summary>Severity of a log event.</summary>
	public enum AudioLogSeverity
	{
		Debug,
		Information,
		Warning,
		Error
	}

	/// <summary>Channel of a player.</summary>
	public enum AudioChannel
	{
		None,
		Mono,
		Left,
		Right,
		Stereo
	}

	/// <summary>Type of an audio device.</summary>
	public enum AudioDeviceType
	{
		Input,
		Output
	}

	/// <summary>Mode of a player.</summary>
	public enum PlayerModes
	{
		Unknown
	}

	/// <summary>Codec identifiers of WAV file formats.</summary>
	public static class AudioCodecs
	{
		public const byte ALaw = AudioCodecInfo.C_PCMA_CODEC;
		public const byte uLaw = AudioCodecInfo.C_PCMU_CODEC;
	}
}
