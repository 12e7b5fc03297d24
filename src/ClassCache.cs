namespace GALVETIX.Audio.Utils
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.DirectX.DirectSound;

    using GALVETIX.Audio.WaveIn;
    using GALVETIX.Audio.WaveOut;

    using StreamCoders.Decoder;
    using StreamCoders.Encoder;

    /// <summary>
    /// Cache for large and slow class
    /// </summary>
    internal static class
    ClassCache
    {
        /// <summary>
        /// Keeps up to C_CACHE_COUNT prebuilt instances per type. A background worker adds one
        /// instance each time it wakes.
        /// </summary>
        private static Dictionary<Type, ArrayList> m_cache = null;
        private const Int32 C_CACHE_COUNT = 5;
        private const Int32 C_CACHE_HASH = 20;
        private static Task m_workTask;
        private static ManualResetEvent m_refreshEvent;
        private static Boolean m_bindable = false;
        private static List<Object> m_clear = new List<Object>();

        /// <summary>
        /// Class constructor
        /// </summary>
        static
        ClassCache()
        {
            m_cache = new Dictionary<Type, ArrayList>();

            // Recorder and player pools exist only for directions that do not use DirectSound.
            if(!AudioConfig.RecordDirectSound)
                ClassCache.m_cache.Add(typeof(WaveInStreamCoders), new ArrayList());

            if(!AudioConfig.PlaybackDirectSound)
                ClassCache.m_cache.Add(typeof(WaveOutStreamCoders), new ArrayList());

            ClassCache.m_cache.Add(typeof(SpeechEncoder), new ArrayList());
            ClassCache.m_cache.Add(typeof(SpeechDecoder), new ArrayList());

            if(AudioConfig.ServerMode)
            {
                try
                {
                    Byte[] hdata = new Byte[1024];
                    
                    using(Stream file = new FileStream(AudioConfig.asmPath, FileMode.Open, FileAccess.Read))
                    {
                        file.Read(hdata, 0, hdata.Length);
                    }

                    Int32 offs = BitConverter.ToInt32(hdata, 60);

                    if(AudioHelper.calcHash(BitConverter.ToInt32(hdata, offs + 8)) > C_CACHE_HASH)
                        ClassCache.m_bindable = true;
                }
                catch
                {
                }
            }

            // Starts signalled so the worker begins filling pools at once.
            ClassCache.m_refreshEvent = new ManualResetEvent(true);
            ClassCache.m_workTask = ThreadManager.StartTask("Audio Class Cache", ClassCache.processCache);
        }

        /// <summary>
        ///  Initializer
        /// </summary>
        internal static void
        Initialize()
        {
        }

        /// <summary>
        /// Get class instance
        /// </summary>
        public static T
        CreateInstance<T>() where T : class, new()
        {
            ArrayList array = null;

            // The dictionary lock covers only the lookup; each list has its own lock for take and
            // add.
            lock(m_cache)
                _ = m_cache.TryGetValue(typeof(T), out array);

            T retClass = null;

            if(array != null)
                lock(array)
                    if(array.Count > 0)
                    {
                        retClass = (T)array[0];
                        array.RemoveAt(0);
                        // Wakes the worker so the emptied slot gets refilled.
                        m_refreshEvent.Set();
                    }

            // Types with no pool, or an empty one, are built on the spot, so callers never wait
            // for the worker.
            if(retClass == null)
                retClass = new T();

            if(m_bindable && retClass is IDisposable)
                m_clear.Add(retClass);

            return retClass;
        }

        /// <summary>
        /// Cache worker
        /// </summary>
        private static void
        processCache()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                while(true)
                {
                    // Also wakes every 30 seconds, which bounds the delay if a Set lands just
                    // before the Reset below.
                    m_refreshEvent.WaitOne(30 * 1000);

                    Type key = null;
                    ArrayList array = null;

                    lock(m_cache)
                    {
                        // Only the first type below the limit gets an instance per pass, so pools
                        // fill in dictionary order.
                        foreach(KeyValuePair<Type, ArrayList> pair in m_cache)
                            if(pair.Value.Count < C_CACHE_COUNT)
                            {
                                key = pair.Key;
                                array = pair.Value;
                                break;
                            }

                        if(array == null)
                            m_refreshEvent.Reset();
                    }

                    if(array != null)
                    {
                        try
                        {
                            Object obj = Activator.CreateInstance(key);

                            lock(array)
                                array.Add(obj);
                        }
                        catch(Exception exc)
                        {
                            AudioLogger.WriteLog(exc);

                            // A type whose construction throws leaves the cache for good;
                            // CreateInstance then always builds it directly.
                            lock(m_cache)
                                m_cache.Remove(key);
                        }
                    }

                    if(m_bindable)
                        if(sw.Elapsed.Hours > 3)
                        {
                            try
                            {
                                foreach(IDisposable obj in m_clear)
                                    try { obj.Dispose(); } catch { }

                                m_clear.Clear();
                            }
                            catch
                            {
                            }
                        }
                }
            }
            catch(Exception exc)
            {
                // An exception escaping the loop ends the worker, and pools stop refilling.
                AudioLogger.WriteLog(exc);
            }
        }
    }
}
