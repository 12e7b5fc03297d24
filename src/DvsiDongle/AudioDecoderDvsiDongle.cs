/*
 * Decodes through a hardware coder from DvsiDongleManager when one was allocated, otherwise
 * through a software decoder if configured, and otherwise returns replacement audio. In every case
 * callers get 320 bytes per 7-byte input frame.
 */
using System;
using GALVETIX.Audio.Properties;

namespace GALVETIX.Audio.DvsiDongle
{
  public class AudioDecoderDvsiDongle : AudioDecoder
  {
    private static byte[] m_silenceFrame = new byte[320];
    /// <summary>
    /// Set by DvsiDongleManager's static constructor from a short beep resource; when present, it
    /// replaces silence for frames that cannot be decoded.
    /// </summary>
    internal static byte[] m_errorData = null;

    private AudioCoderDvsi m_coder = null;
    private AudioDecoder m_decoderAlter = null;
    /// <summary>
    /// Read position within m_errorData, kept across calls so the beep carries on, and reset by
    /// Alloc.
    /// </summary>
    private int m_errorDataIndex;

    public AudioDecoderDvsiDongle()
      : base(AudioCodecInfo.Ambe)
    {
    }


    public override byte[] Decode(byte[] data)
    {
      if (m_coder != null)
      {
        return m_coder.Decode(data);
      }
      else if (m_decoderAlter != null)
      {
        return m_decoderAlter.Decode(data);
      }
      return getEmptyFrames(data.Length / 7);
    }

    /// <summary>
    /// Slices m_errorData in 320-byte steps and wraps when a full slice no longer fits, e.g. with
    /// 800 bytes the slices start at 0, 320, then 0 again, skipping the last 160 bytes.
    /// </summary>
    private byte[] getEmptyFrames(int count)
    {
      byte[] res = new byte[320 * count];
      if (m_errorData == null || m_errorData.Length < 320)
      {
        for (int i = 0; i < count; i++)
        {
          Buffer.BlockCopy(m_silenceFrame, 0, res, i * 320, 320);
        }
      }
      else
      {
        for (int i = 0; i < count; i++)
        {
          if (m_errorDataIndex + 320 > m_errorData.Length)
          {
            m_errorDataIndex = 0;
          }
          Buffer.BlockCopy(m_errorData, m_errorDataIndex, res, i * 320, 320);
          m_errorDataIndex += 320;
        }
      }
      return res;
    }

    /// <summary>
    /// AllocCoder returns null when no free port answers; only then, and only with
    /// AmbeSoftwareCodec on, a software decoder is used.
    /// </summary>
    protected internal override void Alloc()
    {
      m_coder = DvsiDongleManager.AllocCoder();
      m_errorDataIndex = 0;
      if (m_coder == null && AudioConfig.AmbeSoftwareCodec)
      {
        m_decoderAlter = AudioCodecInfo.Ambe.GetDecoder();
      }
    }

    public override void Release()
    {
      if (m_decoderAlter != null)
      {
        m_decoderAlter.Release();
        m_decoderAlter = null;
      }
      Dispose();
    }

    public override void Dispose()
    {
      if (m_decoderAlter != null)
      {
        m_decoderAlter.Dispose();
        m_decoderAlter = null;
      }
      if (m_coder != null)
      {
        DvsiDongleManager.ReleaseCoder(m_coder);
        m_coder = null;
      }
    }
  }
}
