/*
 * Captures mono 16-bit PCM through a DirectSound capture buffer and hands it out in fixed-size
 * frames. Init sizes a looping buffer of four blocks, arms a notification at the end of each
 * block, and starts a worker thread. The worker copies each completed block out, splits it into
 * frames and queues them. Open and Close only flip a flag that the worker and readers check, so
 * capture actually starts and stops on the worker thread. GetSamples dequeues one frame, runs the
 * optional filter at the capture rate, then resamples to the rate passed to Init.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;

namespace GALVETIX.Audio.WaveIn
{
  public class WaveInDirectSound : IWaveIn
  {
    /// <summary>
    /// Smallest span of audio, in milliseconds, that one notification block covers; shorter frames
    /// are grouped until a block reaches at least this length.
    /// </summary>
    private const int C_MIN_BLOCK_MS = 60;

    /// <summary>
    /// Rate delivered to callers; capture itself runs at AudioConfig.RecordSampleRate, and
    /// GetSamples converts between the two.
    /// </summary>
    private int m_sampleRate = 8000;
    private Microsoft.DirectX.DirectSound.WaveFormat m_format;
    /// <summary>
    /// Signalled by DirectSound at each block end and by disposal to wake the worker; as an
    /// AutoResetEvent, each signal releases one wait.
    /// </summary>
    private AutoResetEvent m_recordDoneEvent;
    private bool m_recorderDone = false;
    private bool m_recorderOpen = false;
    private string m_recorderName = String.Empty;
    private Guid m_recorderId = Guid.Empty;
    /// <summary>
    /// Bytes per notification block; always a whole multiple of m_sampleSize, the bytes in one
    /// frame returned by GetSamples.
    /// </summary>
    private int m_blockSize;
    private int m_sampleSize;
    private int m_blockCount;
    private Capture m_recorder = null;
    private Thread m_workThread;
    /// <summary>
    /// Frames waiting for GetSamples, filled by the worker thread; every access locks on the queue
    /// itself.
    /// </summary>
    private Queue<byte[]> m_recorderData;
    private AudioConverter m_resampler;
    private CaptureBuffer m_buffer;
    private Notify m_notify;
    private Filters.IAudioFilter m_filter;

    public WaveInDirectSound()
    {
      m_recordDoneEvent = new AutoResetEvent(false);
      m_recorderData = new Queue<byte[]>();
      m_resampler = new AudioConverter();
    }

    ~WaveInDirectSound()
    {
      disposeInternal();
    }

    public void Dispose()
    {
      GC.SuppressFinalize(this);
      disposeInternal();
    }

    /// <summary>
    /// Must run before Open. It throws if a named recorder is not found; an empty name leaves the
    /// device id as Guid.Empty, which the thread name labels as the default.
    /// </summary>
    public void Init(int sampleRate, string recorderName)
    {
      m_sampleRate = sampleRate;
      m_format = new Microsoft.DirectX.DirectSound.WaveFormat();
      m_format.BitsPerSample = 16;
      m_format.BlockAlign = 2;
      m_format.Channels = 1;
      m_format.SamplesPerSecond = AudioConfig.RecordSampleRate;
      m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * 2;
      m_format.FormatTag = WaveFormatTag.Pcm;

      // Bytes per frame: with RecordSampleRate 8000 and FrameSizeMs 20, 16000 bytes per second
      // give 16000 * 20 / 1000 = 320 bytes.
      m_sampleSize = m_format.AverageBytesPerSecond * AudioConfig.FrameSizeMs / 1000;
      if (AudioConfig.FrameSizeMs < C_MIN_BLOCK_MS)
      {
        // Rounds the frame count up so a block spans at least C_MIN_BLOCK_MS: with 20 ms frames,
        // (60 + 19) / 20 = 3 frames, so a 960-byte block.
        m_blockSize = m_sampleSize * ((C_MIN_BLOCK_MS + AudioConfig.FrameSizeMs - 1) / AudioConfig.FrameSizeMs);
      }
      else
      {
        m_blockSize = m_sampleSize;
      }
      m_blockCount = 4;

      m_recorderName = string.Empty;
      m_recorderId = Guid.Empty;
      if (!string.IsNullOrEmpty(recorderName))
      {
        AudioDeviceInfo deviceInfo = AudioDeviceInfo.FindRecorder(recorderName);
        if (deviceInfo == null)
        {
          throw new Exception(String.Format("Recorder '{0}' not found", recorderName));
        }
        m_recorderName = deviceInfo.Name;
        m_recorderId = deviceInfo.DeviceGuid;
      }

      m_recorder = new Capture(m_recorderId);

      CaptureBufferDescription desc = new CaptureBufferDescription();
      // Ring of m_blockCount blocks captured in a loop, e.g. 4 * 960 = 3840 bytes.
      desc.BufferBytes = m_blockSize * m_blockCount;
      desc.WaveMapped = true;
      desc.Format = m_format;

      m_buffer = new CaptureBuffer(desc, m_recorder);

      m_notify = new Notify(m_buffer);
      BufferPositionNotify[] positionNotify = new BufferPositionNotify[m_blockCount];
      for (int i = 0; i < positionNotify.Length; i++)
      {
        positionNotify[i] = new BufferPositionNotify();
        // Fires when capture passes the last byte of block i, e.g. offsets 959, 1919, 2879 and
        // 3839 for 960-byte blocks; all positions share one event, so the worker itself tracks
        // which block is next.
        positionNotify[i].Offset = m_blockSize * (i + 1) - 1;
        positionNotify[i].EventNotifyHandle = m_recordDoneEvent.SafeWaitHandle.DangerousGetHandle();
      }
      m_notify.SetNotificationPositions(positionNotify);

      m_recorderDone = false;
      m_recordDoneEvent.Reset();
      m_workThread = AudioThreadManager.StartThread("Recorder DirectX " + (string.IsNullOrEmpty(m_recorderName) ? "(Default)" : m_recorderName), recorderProcess);
    }

    /// <summary>
    /// Shared by Dispose and the finalizer. The done flag is set and the event signalled before the
    /// join so the worker, blocked in WaitOne or sleeping, leaves its loop; the join waits at most
    /// 100 ms and then continues regardless. DirectX objects are released notify first, then
    /// buffer, then capture device, each with errors swallowed so later steps still run.
    /// </summary>
    private void disposeInternal()
    {
      m_recorderDone = true;
      m_recorderOpen = false;

      if (m_recordDoneEvent != null)
      {
        m_recordDoneEvent.Set();
      }

      if (m_workThread != null && m_workThread.IsAlive)
      {
        m_workThread.Join(100);
      }
      m_workThread = null;

      if (m_notify != null)
      {
        try
        {
          try { m_notify.Dispose(); }
          catch { }
        }
        finally
        {
          m_notify = null;
        }
      }

      if (m_buffer != null)
      {
        try
        {
          try { m_buffer.Dispose(); }
          catch { }
        }
        finally
        {
          m_buffer = null;
        }
      }
      if (m_recorder != null)
      {
        try
        {
          try { m_recorder.Dispose(); }
          catch { }
        }
        finally
        {
          m_recorder = null;
        }
      }
      if (m_recordDoneEvent != null)
      {
        try
        {
          try { m_recordDoneEvent.Dispose(); }
          catch { }
        }
        finally
        {
          m_recordDoneEvent = null;
        }
      }
      if (m_resampler != null)
      {
        try
        {
          try { m_resampler.Dispose(); }
          catch { }
        }
        finally
        {
          m_resampler = null;
        }
      }
    }

    /// <summary>
    /// Only sets the flag; the worker sees it within about 10 ms, clears stale frames and starts
    /// capture.
    /// </summary>
    public void Open()
    {
      m_recorderOpen = true;
    }

    /// <summary>
    /// The worker stops the buffer and drops queued frames at its next block notification; readers
    /// see no data at once because of the flag.
    /// </summary>
    public void Close()
    {
      m_recorderOpen = false;
    }

    public int OutSampleRate
    {
      get { return m_sampleRate; }
    }

    /// <summary>
    /// False while closed, even if frames are still queued.
    /// </summary>
    public bool SamplesAvailable
    {
      get
      {
        if (!m_recorderOpen)
        {
          return false;
        }

        lock (m_recorderData)
        {
          return m_recorderData.Count > 0;
        }
      }
    }

    /// <summary>
    /// Returns one frame, or null when closed, when the queue is empty, or when resampling fails.
    /// The filter is called on the dequeued array at the capture rate, before any resampling.
    /// </summary>
    public byte[] GetSamples()
    {
      if (!m_recorderOpen)
      {
        return null;
      }

      byte[] data;
      lock (m_recorderData)
      {
        if (m_recorderData.Count > 0)
        {
          data = m_recorderData.Dequeue();
        }
        else
        {
          return null;
        }
      }
      if (data == null)
      {
        return null;
      }

      if (m_filter != null)
      {
        m_filter.Filter(m_format.SamplesPerSecond, data);
      }

      // Resampling happens only when Init's rate differs from AudioConfig.RecordSampleRate; a null
      // result is logged and returned as null.
      if (m_sampleRate != m_format.SamplesPerSecond)
      {
        data = m_resampler.Resample(m_format.SamplesPerSecond, m_sampleRate, 1, data);
        if (data == null)
        {
          AudioLogger.WriteLog(AudioLogSeverity.Error, "Recorder '" + m_recorderName + "' resample error");
        }
      }
      return data;
    }

    public Filters.IAudioFilter Filter
    {
      get { return m_filter; }
      set { m_filter = value; }
    }

    /// <summary>
    /// Worker loop with two states: while closed it polls m_recorderOpen every 10 ms; once open, it
    /// waits for block notifications and turns each block into frames. Any exception ends the
    /// thread after logging, after which no more frames are queued.
    /// </summary>
    private void recorderProcess()
    {
      // Waits a little longer than one block, e.g. 60 + 20 = 80 ms for 20 ms frames; a timeout
      // just loops back to recheck the done flag.
      int timeOutMs = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS) + 20;
      bool open = false;
      try
      {
        MemoryStream stream = new MemoryStream(m_blockSize);
        int readOffset = 0;
        while (!m_recorderDone)
        {
          if (open)
          {
            if (m_recordDoneEvent.WaitOne(timeOutMs))
            {
              // Disposal also signals the event, so the flag is checked first and a wake-up from
              // disposal exits without reading.
              if (m_recorderDone)
              {
                break;
              }

              stream.Position = 0;
              // Blocks are read in ring order from offset 0, relying on one notification per
              // block; readOffset wraps after the last block.
              m_buffer.Read(readOffset, stream, m_blockSize, 0);
              readOffset += m_blockSize;
              if (readOffset >= (m_blockSize * m_blockCount))
              {
                readOffset = 0;
              }

              stream.Position = 0;
              // Close is honoured only here, after a block completes: the block just read is
              // discarded, the queue cleared and capture stopped.
              if (!m_recorderOpen)
              {
                open = false;
                lock (m_recorderData)
                {
                  m_recorderData.Clear();
                }
                m_buffer.Stop();
                continue;
              }
              // Splits the block into m_sampleSize-byte frames, e.g. three 320-byte frames from a
              // 960-byte block; stream.Length stays at the block size after the first read.
              while (stream.Position < stream.Length)
              {
                byte[] data = new byte[m_sampleSize];
                stream.Read(data, 0, m_sampleSize);
                lock (m_recorderData)
                {
                  m_recorderData.Enqueue(data);
                }
              }
            }
          }
          else
          {
            // Opening clears frames left from an earlier session and starts looping capture.
            if (m_recorderOpen)
            {
              open = true;
              lock (m_recorderData)
              {
                m_recorderData.Clear();
              }
              m_buffer.Start(true);
            }
            else
            {
              Thread.Sleep(10);
            }
          }
        }
      }
      catch (Exception ex)
      {
        AudioLogger.WriteLog(ex, "Recorder '" + m_recorderName + "' exit by error");
      }
    }
  }
}
