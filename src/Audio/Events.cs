/*
 * Holds the payloads for two kinds of audio events: a single decoded key character, and an audio
 * frame with its codec, sequence number and timestamp. On the frame type, which constructor is
 * used fixes whether the frame is stereo. Stream metadata such as SSRC, the silence flag and the
 * SSRC lists is left at default values until a setter is called.
 */
using System;
using System.Collections.Generic;

namespace GALVETIX.Audio
{
	public class DTMFEventArgs : EventArgs
	{
		private char m_data;

		public DTMFEventArgs(char data)
		{
			m_data = data;
		}

		public char Data
		{
			get
			{
				return m_data;
			}
		}
	}

	public class AudioDataEventArgs : EventArgs
	{
		private bool m_stereo;
		private byte[] m_data;
		private byte[] m_data2;
		private AudioCodecInfo m_codec;
		private AudioDataInfo.AudioTypes m_audioType;
		private UInt16 m_seqNumber;
		private UInt32 m_timestamp;
		private UInt32 m_ssrc;
		private bool m_silence;
		/// <summary>
		/// Both SSRC lists stay null unless a consumer assigns them; neither constructor creates
		/// them.
		/// </summary>
		private List<UInt32> m_activeSsrc;
		private List<UInt32> m_voiceSsrc;
		/// <summary>
		/// Starts true, so a frame counts as processed unless some handler sets this to false.
		/// </summary>
		private bool m_processed = true;

		/// <summary>
		/// Mono form: Data2 stays null and Stereo false. The buffer reference is stored as passed,
		/// so later changes to the array show through Data.
		/// </summary>
		public AudioDataEventArgs(AudioCodecInfo codec, byte[] data, UInt16 seqNumber, UInt32 timestamp)
		{
			m_codec     = codec;
			m_data      = data;
			m_data2     = null;
			m_stereo    = false;
			m_seqNumber = seqNumber;
			m_timestamp = timestamp;
		}

		/// <summary>
		/// Two-buffer form always marks the frame stereo, with one buffer per channel held in Data
		/// and Data2.
		/// </summary>
		public AudioDataEventArgs(AudioCodecInfo codec, byte[] data1, byte[] data2, UInt16 seqNumber, UInt32 timestamp)
		{
			m_codec     = codec;
			m_data      = data1;
			m_data2     = data2;
			m_stereo    = true;
			m_seqNumber = seqNumber;
			m_timestamp = timestamp;
		}

		public bool Stereo
		{
			get
			{
				return m_stereo;
			}
		}

		public byte[] Data
		{
			get
			{
				return m_data;
			}
		}

		public byte[] Data2
		{
			get
			{
				return m_data2;
			}
		}

		public AudioCodecInfo Codec
		{
			get
			{
				return m_codec;
			}
		}

		public AudioDataInfo.AudioTypes AudioType
		{
			get
			{
				return m_audioType;
			}
			set
			{
				m_audioType = value;
			}
		}

		public UInt16 SeqNumber
		{
			get
			{
				return m_seqNumber;
			}
		}

		public UInt32 Timestamp
		{
			get
			{
				return m_timestamp;
			}
		}

		public UInt32 SSRC
		{
			get
			{
				return m_ssrc;
			}
			set
			{
				m_ssrc = value;
			}
		}

		public bool Silence
		{
			get
			{
				return m_silence;
			}
			set
			{
				m_silence = value;
			}
		}

		public List<UInt32> ActiveSsrc
		{
			get
			{
				return m_activeSsrc;
			}
			set
			{
				m_activeSsrc = value;
			}
		}

		public List<UInt32> VoiceSsrc
		{
			get
			{
				return m_voiceSsrc;
			}
			set
			{
				m_voiceSsrc = value;
			}
		}

		public bool Processed
		{
			get
			{
				return m_processed;
			}
			set
			{
				m_processed = value;
			}
		}
	}
}
