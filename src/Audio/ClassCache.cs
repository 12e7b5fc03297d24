/*
 * Keeps a small pool of pre-built instances of a few audio types so callers can get one without
 * waiting for its constructor. The static constructor registers the pooled types and starts a
 * background thread. CreateInstance takes a pooled object when one is ready, otherwise builds one
 * directly, and signals the thread to refill. The thread tops each pool up one instance at a time
 * until every pool holds C_CACHE_COUNT, then waits on the event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace GALVETIX.Audio
{
  internal static class ClassCache
  {
    private const int C_CACHE_COUNT = 5;

    private static Dictionary<Type, ArrayList> m_cache;
    private static Thread m_workThread;
    private static ManualResetEvent m_refreshEvent;

    /// <summary>
    /// Stream-coder wave classes are pooled only when the matching DirectSound option is off. The
    /// event starts set so the thread fills every pool at startup.
    /// </summary>
    static ClassCache()
    {
      m_cache = new Dictionary<Type, ArrayList>();

      if (!AudioConfig.RecordDirectSound)
      {
        m_cache.Add(typeof(WaveIn.WaveInStreamCoders), new ArrayList());
      }
      if (!AudioConfig.PlaybackDirectSound)
      {
        m_cache.Add(typeof(WaveOut.WaveOutStreamCoders), new ArrayList());
      }
      m_cache.Add(typeof(StreamCoders.Encoder.SpeechEncoder), new ArrayList());
      m_cache.Add(typeof(StreamCoders.Decoder.SpeechDecoder), new ArrayList());
      m_cache.Add(typeof(StreamCoders.Wave.Resampler), new ArrayList());

      m_refreshEvent = new ManualResetEvent(true);
      m_workThread = AudioThreadManager.StartThread("Audio Class Cache", (Action)processCache);
    }

    /// <summary>
    /// Calling it runs the static constructor, which registers the pools and starts the fill
    /// thread.
    /// </summary>
    internal static void Initialize()
    {
    }

    /// <summary>
    /// Types with no pool entry, including ones dropped after a failed construction, are created
    /// with new T().
    /// </summary>
    public static T CreateInstance<T>() where T : class, new()
    {
      ArrayList list = null;
      lock (m_cache)
      {
        m_cache.TryGetValue(typeof(T), out list);
      }
      if (list != null)
      {
        lock (list)
        {
          if (list.Count > 0)
          {
            T res = (T)list[0];
            list.RemoveAt(0);

            // Set under the m_cache lock so it cannot fall between the thread's scan finding all
            // pools full and its Reset, which would leave a drained pool unrefilled.
            lock (m_cache)
            {
              m_refreshEvent.Set();
            }
            return res;
          }
        }
      }
      return new T();
    }

    private static void processCache()
    {
      try
      {
        while (true)
        {
          m_refreshEvent.WaitOne();
          Type type = null;
          ArrayList list = null;

          lock (m_cache)
          {
            foreach (KeyValuePair<Type, ArrayList> item in m_cache)
            {
              if (item.Value.Count < C_CACHE_COUNT)
              {
                type = item.Key;
                list = item.Value;
                break;
              }
            }
            // Every pool is full; the reset makes the thread block until CreateInstance takes an
            // instance.
            if (list == null)
            {
              m_refreshEvent.Reset();
            }
          }

          if (list != null)
          {
            try
            {
              object item = Activator.CreateInstance(type);

              lock (list)
              {
                list.Add(item);
              }
            }
            catch (Exception ex)
            {
              // A type whose constructor throws is removed from the pool map for good, so the
              // thread stops retrying it and callers construct it themselves.
              AudioLogger.WriteLog(ex);
              lock (m_cache)
              {
                m_cache.Remove(type);
              }
            }
          }
        }

      }
      catch (Exception ex)
      {
        AudioLogger.WriteLog(ex);
      }
    }
  }
}
