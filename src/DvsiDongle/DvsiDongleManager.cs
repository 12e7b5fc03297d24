/*
 * Hands out hardware coders, one per serial port. When the hardware codec is enabled, the static
 * constructor records the ports that a WMI query reports as serial-port devices and loads the beep
 * the decoder uses for undecodable frames. AllocCoder opens the first free port whose device
 * answers the reset, and ReleaseCoder disposes a coder and frees its port. One lock guards the
 * in-use list.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using GALVETIX.Audio.Properties;

namespace GALVETIX.Audio.DvsiDongle
{
  static class DvsiDongleManager
  {
    private static List<string> m_hardwarePorts = new List<string>();
    private static List<AudioCoderDvsi> m_usedCoders = new List<AudioCoderDvsi>();
    private static object m_syncRoot = new object();

    /// <summary>
    /// Calling it runs the static constructor.
    /// </summary>
    internal static void Initialize()
    {
    }

    public static AudioCoderDvsi AllocCoder()
    {
      lock (m_syncRoot)
      {
        // Ports are tried in the order getFreePorts returns them; a port whose open or reset fails
        // is skipped silently and stays eligible next time.
        foreach (string portName in getFreePorts())
        {
          try
          {
            AudioCoderDvsi coder = new AudioCoderDvsi(portName);
            m_usedCoders.Add(coder);
            return coder;
          }
          catch { }
        }
      }
      return null;
    }

    public static void ReleaseCoder(AudioCoderDvsi coder)
    {
      lock (m_syncRoot)
      {
        m_usedCoders.RemoveAll(item => item.PortName == coder.PortName);
        try
        {
          coder.Dispose();
        }
        catch { }
      }
    }

    static DvsiDongleManager()
    {
      if (AudioConfig.AmbeHardwareCodec)
      {
        try
        {
          System.Management.ManagementObjectSearcher searcher =
            new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_SerialPort");
          foreach (System.Management.ManagementObject port in searcher.Get())
          {
            // These ports are left out of probing unless AudioConfig.DvsiDongles is set; missing
            // IDs become empty strings and are removed below.
            m_hardwarePorts.Add((port.Properties["DeviceID"].Value ?? string.Empty).ToString());
          }
          m_hardwarePorts.RemoveAll(item => string.IsNullOrWhiteSpace(item));
        }
        catch (Exception ex)
        {
          AudioLogger.WriteLog(ex, "Error COM port detection");
        }

        try
        {
          AudioReader reader = new AudioReader(Sounds.ShortBeep);
          AudioDecoderDvsiDongle.m_errorData = reader.Read(AudioCodecInfo.PCM8k);
        }
        catch { }
      }
    }

    private static IEnumerable<string> getFreePorts()
    {
      List<string> list = new List<string>();
      foreach(string port in SerialPort.GetPortNames())
      {
        // A configured DvsiDongles list acts as an allow-list matched case-insensitively; without
        // it, any port not found by the WMI query is a candidate, and all ports are if that query
        // did not run.
        if (AudioConfig.DvsiDongles != null)
        {
          if (!AudioConfig.DvsiDongles.Exists(item => (item.Equals(port, StringComparison.InvariantCultureIgnoreCase))))
            continue;
        }
        else if(m_hardwarePorts.Exists(item => (item.Equals(port, StringComparison.InvariantCultureIgnoreCase))))
        {
          continue;
        }
        // Ports already held by an allocated coder are skipped.
        if (m_usedCoders.Exists(item => (item.PortName == port)))
        {
          continue;
        }
        list.Add(port);
      }
      return list;
    }
  }
}
