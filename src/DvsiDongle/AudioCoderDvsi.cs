/*
 * Talks to a coder device over a serial port, turning each 7-byte coded frame into 320 bytes of
 * 16-bit audio and each 320-byte audio chunk into a 7-byte frame, with one request and reply per
 * frame. The constructor opens the port, checks that the device answers a reset packet, and builds
 * reusable request templates for both directions. Decode and Encode split their input into frames
 * and, under one lock, fill a template, exchange it through send and unpack the reply. Audio bytes
 * are swapped pairwise, and the 49 coded bits are reordered through c_dvsiToMotoMap.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace GALVETIX.Audio.DvsiDongle
{
  class AudioCoderDvsi : IDisposable
  {
    /// <summary>
    /// Bit-position table that copyMotoToDvsi and copyDvsiToMoto index to move each of the 49 coded
    /// bits between the two layouts.
    /// </summary>
    private static readonly byte[] c_dvsiToMotoMap =
    {  0,  3,  6,  9, 12, 15, 18, 21, 24, 27, 30, 33, 36, 39, 41, 43, 45, 47,
       1,  4,  7, 10, 13, 16, 19, 22, 25, 28, 31, 34, 37, 40, 42, 44, 46, 48,
       2,  5,  8, 11, 14, 17, 20, 23, 26, 29, 32, 35, 38 };

    private SerialPort m_serialPort = null;
    private string m_portName = null;
    private object m_syncRoot = new object();

    /// <summary>
    /// Reused packet buffers; their sizes must match what the device returns, since send rejects
    /// any reply whose length field plus the 4-byte header differs from the response array.
    /// </summary>
    private byte[] m_requestDec = new byte[16];
    private byte[] m_responseDec = new byte[8 + 320];
    private byte[] m_requestEnc = new byte[9 + 320];
    private byte[] m_responseEnc = new byte[15];

    private Stopwatch m_timer = new Stopwatch();

    /// <summary>
    /// Throws if the port cannot be opened or no valid reset reply arrives within 20 ms; either way
    /// the port is closed again before the exception leaves.
    /// </summary>
    public AudioCoderDvsi(string portName)
    {
      try
      {
        try
        {
          m_portName = portName;
          m_serialPort = new SerialPort(portName);
          m_serialPort.BaudRate = 460800;
          m_serialPort.DataBits = 8;
          m_serialPort.Parity = Parity.None;
          m_serialPort.StopBits = StopBits.One;
          m_serialPort.ReadBufferSize = 1024;
          m_serialPort.WriteBufferSize = 1024;
          m_serialPort.ReadTimeout = 20;
          m_serialPort.Open();
        }
        catch (Exception ex)
        {
          AudioLogger.WriteLog(ex, String.Format("DVSI Dongle: Cannot open COM port '{0}'", portName));
          throw;
        }

        byte[] reset = { 0x61, 00, 00, 00, 0x40, 05, 0, 0, 0x06, 00, 00, 0x32, 0, 0x09, 0x22, 0x2F, 0x00 };
        // Bytes 1-2 hold the big-endian count of bytes after the 4-byte header, here the packet
        // length minus 4.
        writeUInt16(reset, 1, (ushort)(reset.Length - 4));

        byte[] rsp = new byte[16];
        if (!send(reset, rsp, 20))
        {
          throw new System.IO.FileLoadException();
        }
        // A reply whose first byte is not 0x61, the byte every request starts with, counts as no
        // device.
        if (rsp[0] != 0x61)
        {
          throw new System.IO.FileLoadException();
        }

        m_requestDec[0] = 0x61;
        // Decode template of 16 bytes: each frame's 7 coded bytes go at offsets 7-13, and send
        // fills the last byte with the checksum.
        writeUInt16(m_requestDec, 1, (ushort)(m_requestDec.Length - 4));
        m_requestDec[3] = 0x01;
        m_requestDec[4] = 0x40;
        m_requestDec[5] = 0x01;
        m_requestDec[6] = 0x31;
        m_requestDec[14] = 0x2F;

        m_requestEnc[0] = 0x61;
        // Encode template of 329 bytes: each frame's 320 audio bytes go at offsets 7-326, with the
        // checksum in the final byte.
        writeUInt16(m_requestEnc, 1, (ushort)(m_requestEnc.Length - 4));
        m_requestEnc[3] = 0x02;
        m_requestEnc[4] = 0x40;
        m_requestEnc[5] = 0x00;
        m_requestEnc[6] = 0xA0;
        m_requestEnc[327] = 0x2F;
      }
      catch
      {
        Dispose();
        throw;
      }
    }

    /// <summary>
    /// One request and reply exchange. The timer starts once and covers both the header wait and
    /// the payload wait, so timeout bounds the whole reply. On a short or mis-sized reply it logs
    /// the bytes, discards remaining input and returns false, leaving the response contents
    /// undefined.
    /// </summary>
    private bool send(byte[] request, byte[] response, int timeout)
    {
      byte chk = 0;
      // The checksum is the XOR of every byte except the first and the last, stored in the last
      // byte; the request array is changed in place.
      for (int i = 1; i < request.Length - 1; i++)
      {
        chk = (byte)(chk ^ request[i]);
      }
      request[request.Length - 1] = chk;

      // Drops leftovers from an earlier timed-out exchange so they are not read as this reply.
      m_serialPort.DiscardInBuffer();
      m_serialPort.Write(request, 0, request.Length);

      m_timer.Restart();
      while (m_serialPort.BytesToRead < 4 && m_timer.ElapsedMilliseconds < timeout)
      {
        Thread.Sleep(1);
      }

      if (m_serialPort.BytesToRead < 4)
      {
        m_serialPort.DiscardInBuffer();
        AudioLogger.WriteLog(AudioLogSeverity.Warning,
          String.Format("DVSI Dongle ({0}): Invalid IO sequence", m_portName) + Environment.NewLine +
          "Send: " + arrayToString(request) + Environment.NewLine +
          "Receive: " + arrayToString(null));
        return false;
      }

      m_serialPort.Read(response, 0, 4);
      // Payload length from header bytes 1-2, big-endian; e.g. 0x01 0x44 gives 324, which with the
      // header equals the 328-byte decode buffer.
      int length = (response[1] << 8) + response[2];
      if (length == 0)
      {
        // An empty payload zeroes the rest of the buffer so no bytes from a previous reply remain.
        for (int i = 4; i < response.Length; i++)
        {
          response[i] = 0;
        }
      }
      else
      {
        while (m_serialPort.BytesToRead < length && m_timer.ElapsedMilliseconds < timeout)
        {
          Thread.Sleep(1);
        }
        int available = m_serialPort.BytesToRead;
        // Both a late payload and one whose size does not fit this response buffer are rejected;
        // whatever did arrive is read only for the log.
        if (available < length || length + 4 != response.Length)
        {
          byte[] buff = new byte[available + 4];
          Buffer.BlockCopy(response, 0, buff, 0, 4);
          m_serialPort.Read(buff, 4, available);
          m_serialPort.DiscardInBuffer();
          AudioLogger.WriteLog(AudioLogSeverity.Warning,
            String.Format("DVSI Dongle ({0}): Invalid IO sequence", m_portName) + Environment.NewLine +
            "Send: " + arrayToString(request) + Environment.NewLine +
            "Receive: " + arrayToString(buff));
          return false;
        }
        m_serialPort.Read(response, 4, length);
      }
      return true;
    }

    private string arrayToString(byte[] data)
    {
      if (data == null)
      {
        return "NULL";
      }
      StringBuilder buff = new StringBuilder();
      buff.Append("0x");
      foreach (byte b in data)
      {
        buff.Append(b.ToString("X2"));
      }
      return buff.ToString();
    }

    /// <summary>
    /// Swaps the two bytes of every 16-bit sample, e.g. 0x34 0x12 becomes 0x12 0x34; count should
    /// be even.
    /// </summary>
    private void copyReverse(byte[] src, int srcOffset, byte[] dst, int dstOffset, int count)
    {
      for (int i = 0; i < count; i += 2)
      {
        dst[i + dstOffset] = src[i + 1 + srcOffset];
        dst[i + 1 + dstOffset] = src[i + srcOffset];
      }
    }

    /// <summary>
    /// Source bit i moves to destination bit c_dvsiToMotoMap[i]; only the 49 mapped bits are
    /// written, and all other bits keep their value.
    /// </summary>
    private void copyMotoToDvsi(byte[] src, int srcOffset, byte[] dst, int dstOffset)
    {
      for (int i = 0; i < 49; i++)
      {
        setBit(dst, dstOffset, c_dvsiToMotoMap[i], getBit(src, srcOffset, i));
      }
    }

    /// <summary>
    /// Reads the table the other way round: destination bit i comes from source bit
    /// c_dvsiToMotoMap[i].
    /// </summary>
    private void copyDvsiToMoto(byte[] src, int srcOffset, byte[] dst, int dstOffset)
    {
      for (int i = 0; i < 49; i++)
      {
        setBit(dst, dstOffset, i, getBit(src, srcOffset, c_dvsiToMotoMap[i]));
      }
    }

    /// <summary>
    /// Bits are numbered from the most significant end: index 10 is byte offset + 1 with mask 1
    /// &lt;&lt; (7 - 2) = 0x20, since subtraction binds tighter than the shift.
    /// </summary>
    private bool getBit(byte[] data, int offset, int index)
    {
      return (data[offset + index / 8] & (byte)(1 << 7 - (index % 8))) != 0;
    }

    private void setBit(byte[] data, int offset, int index, bool value)
    {
      if (value)
      {
        data[offset + (index / 8)] = (byte)(data[offset + (index / 8)] | (byte)(1 << 7 - (index % 8)));
      }
      else
      {
        data[offset + (index / 8)] = (byte)(data[offset + (index / 8)] & ~(byte)(1 << 7 - (index % 8)));
      }
    }

    private void writeUInt16(byte[] data, int offset, ushort value)
    {
      data[offset + 0] = (byte)(value >> 8 & 0xFF);
      data[offset + 1] = (byte)(value & 0xFF);
    }

    public string PortName
    {
      get { return m_portName; }
    }

    /// <summary>
    /// Trailing bytes short of a whole 7-byte frame are ignored, e.g. 22 bytes give 3 frames and
    /// 960 output bytes. The lock serialises use of the shared packet buffers and the port.
    /// </summary>
    public byte[] Decode(byte[] data)
    {
      lock (m_syncRoot)
      {
        int frames = data.Length / 7;
        byte[] res = new byte[frames * 320];
        for (int i = 0; i < frames; i++)
        {
          decodeEx(data, i * 7, res, i * 320);
        }
        return res;
      }
    }

    /// <summary>
    /// On a failed exchange this frame's 320 output bytes stay zero, because the result array
    /// starts zeroed.
    /// </summary>
    private void decodeEx(byte[] src, int srcOffset, byte[] dst, int dstOffset)
    {
      copyMotoToDvsi(src, srcOffset, m_requestDec, 7);
      if (!send(m_requestDec, m_responseDec, 20))
      {
        return;
      }
      copyReverse(m_responseDec, 6, dst, dstOffset, 320);
    }

    /// <summary>
    /// Input is cut into 320-byte chunks, e.g. 650 bytes give 2 frames and 14 output bytes; a
    /// failed exchange leaves that 7-byte slot zero.
    /// </summary>
    public byte[] Encode(byte[] data)
    {
      lock (m_syncRoot)
      {
        int frames = data.Length / 320;
        byte[] res = new byte[frames * 7];
        for (int i = 0; i < frames; i++)
        {
          encodeEx(data, i * 320, res, i * 7);
        }
        return res;
      }
    }

    private void encodeEx(byte[] src, int srcOffset, byte[] dst, int dstOffset)
    {
      copyReverse(src, srcOffset, m_requestEnc, 7, 320);
      if (!send(m_requestEnc, m_responseEnc, 20))
      {
        return;
      }
      // Coded bits start at offset 6 of the 15-byte reply; the target slot in the fresh result
      // array starts zeroed, so its 7 unmapped trailing bits stay clear.
      copyDvsiToMoto(m_responseEnc, 6, dst, dstOffset);
    }

    /// <summary>
    /// Errors from closing or disposing the port are swallowed and the field is cleared, so a
    /// second call does nothing.
    /// </summary>
    public void Dispose()
    {
      if (m_serialPort != null)
      {
        try
        {
          m_serialPort.Close();
        }
        catch { }
        try
        {
          m_serialPort.Dispose();
        }
        catch { }
        m_serialPort = null;
      }
    }
  }
}
