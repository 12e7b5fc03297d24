namespace GALVETIX.Audio
{
	/// <summary>
	/// PCM encoder: the data passes through.
	/// </summary>
	internal class AudioEncoderEmpty : AudioEncoder
	{
		public AudioEncoderEmpty(AudioCodecInfo codec)
			: base(codec)
		{
		}

		public override byte[] Encode(byte[] data)
		{
			return data;
		}
	}
}
