namespace GALVETIX.Audio
{
	/// <summary>
	/// Audio data of a codec, mono or stereo.
	/// </summary>
	public class AudioDataInfo
	{
		/// <summary>
		/// Type of audio data.
		/// </summary>
		public enum AudioTypes
		{
			Unknown
		}

		public AudioDataInfo(AudioCodecInfo codec, byte[] data)
		{
			Codec = codec;
			Data = data;
		}

		public AudioDataInfo(AudioCodecInfo codec, byte[] dataLeft, byte[] dataRight)
		{
			Codec = codec;
			DataLeft = dataLeft;
			DataRight = dataRight;
			Stereo = true;
		}

		public AudioCodecInfo Codec { get; private set; }

		public byte[] Data { get; private set; }

		public byte[] DataLeft { get; private set; }

		public byte[] DataRight { get; private set; }

		public bool Stereo { get; private set; }

		/// <summary>
		/// Converts the data to the codec.
		/// </summary>
		public void ChangeCodec(AudioCodecInfo codec)
		{
			Data = recode(codec, Data);
			DataLeft = recode(codec, DataLeft);
			DataRight = recode(codec, DataRight);
			Codec = codec;
		}

		private byte[] recode(AudioCodecInfo codec, byte[] data)
		{
			if (data == null)
			{
				return null;
			}
			using (var recoder = new AudioRecoder(codec))
			{
				return recoder.Recode(Codec, data);
			}
		}
	}
}
