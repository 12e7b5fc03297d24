/*
 * Encodes through an allocated hardware coder, else through a configured software encoder, else
 * emits a fixed 7-byte silence frame for every 320 input bytes.
 */
using System;

namespace GALVETIX.Audio.DvsiDongle
{
  public class AudioEncoderDvsiDongle : AudioEncoder
  {
    private static readonly byte[] m_silenceFrame = { 0xF8, 0x01, 0xA9, 0x9F, 0x8C, 0xE0, 0x80 };

    private AudioCoderDvsi m_coder = null;
    private AudioEncoder m_encoderAlter = null;

    public AudioEncoderDvsiDongle()
      : base(AudioCodecInfo.Ambe)
    {
    }

    public override byte[] Encode(byte[] data)
    {
      if (m_coder != null)
      {
        return m_coder.Encode(data);
      }
      else if(m_encoderAlter != null)
      {
        return m_encoderAlter.Encode(data);
      }
      // Only whole 320-byte chunks count, e.g. 700 bytes give 2 silence frames and 14 bytes.
      return getEmptyFrames(data.Length / 320);
    }

    private byte[] getEmptyFrames(int count)
    {
      byte[] res = new byte[7 * count];
      for (int i = 0; i < count; i++)
      {
        Buffer.BlockCopy(m_silenceFrame, 0, res, i * 7, 7);
      }
      return res;
    }

    public static byte[] SilenceFrame
    {
      get { return m_silenceFrame; }
    }

    /// <summary>
    /// Falls back to a software encoder only when no hardware coder could be allocated and
    /// AmbeSoftwareCodec is set.
    /// </summary>
    protected internal override void Alloc()
    {
      m_coder = DvsiDongleManager.AllocCoder();
      if (m_coder == null && AudioConfig.AmbeSoftwareCodec)
      {
        m_encoderAlter = AudioCodecInfo.Ambe.GetEncoder();
      }
    }

    public override void Release()
    {
      if (m_encoderAlter != null)
      {
        m_encoderAlter.Release();
        m_encoderAlter = null;
      }
      Dispose();
    }

    /// <summary>
    /// Hands the hardware coder back to DvsiDongleManager, which closes its port and makes it
    /// available to the next Alloc.
    /// </summary>
    public override void Dispose()
    {
      if (m_encoderAlter != null)
      {
        m_encoderAlter.Dispose();
        m_encoderAlter = null;
      }
      if (m_coder != null)
      {
        DvsiDongleManager.ReleaseCoder(m_coder);
        m_coder = null;
      }
    }
  }
}
