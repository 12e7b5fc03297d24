namespace GALVETIX.Audio
{
	/// <summary>
	/// PCM decoder: the data passes through.
	/// </summary>
	internal class AudioDecoderEmpty : AudioDecoder
	{
		public AudioDecoderEmpty(AudioCodecInfo codec)
			: base(codec)
		{
		}

		public override byte[] Decode(byte[] data)
		{
			return data;
		}
	}
}
