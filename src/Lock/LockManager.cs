/*
 * Wraps Monitor locking with a timeout and a registry of current holders, so a lock that cannot be
 * taken can be reported and its holder aborted. Lock enters the object's monitor, records the
 * holder in a LockItem kept in m_locks and returns that item. The lock is released only by
 * disposing the returned LockItem, which exits the monitor and drops the registry entry once every
 * nested hold is gone. m_locks is guarded by locking the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using GALVETIX.Audio;
using System.Runtime.CompilerServices;

namespace GALVETIX.Lock
{
	/// <summary>
	/// Allow to synchronize threads for resources.
	/// </summary>
    internal static class LockManager
    {
        #region Fields
        /// <summary>
        /// Keyed by the locked object through its Equals and GetHashCode; there is one entry per
        /// held object, shared by nested holds.
        /// </summary>
        private static Dictionary<object, LockItem> m_locks = new Dictionary<object, LockItem>();
        /// <summary>
        /// One-second wait used by every overload that takes no timeout.
        /// </summary>
        private static TimeSpan C_LOCK_WAIT_TIMEOUT = new TimeSpan(0, 0, 1);
        #endregion
        #region Lock
        /// <summary>
        /// Private object shared by all LockAudio callers, so they exclude one another.
        /// </summary>
        private static object m_audioSyncRoot = new object();

        /// <summary>
        /// This method allows to acquire an exclusive share lock for audio objects.
        ///  This lock implicitly created on call Init method of Audio object, so you don't need to do it if you work with audio
        ///  via static Audio singleton. Also do not need create exclusive locks share for the sub objects 
        /// that was created with Audio object (Don't use lock for next classes: WaveIn, WaveOut, AudioStream, AudioDevice, 
        /// AudioPlayer, AudioDeviceBuffer, AudioDeviceCollection, AudioDeviceHolder, AudioLevelMeter, AudioMixer, 
        /// AudioPlayer, AudioPlayerBuffer, AudioRecorder, AudioRecorderBuffer).
        /// </summary>
        public static LockItem LockAudio()
        {
            return (Lock(m_audioSyncRoot, C_LOCK_WAIT_TIMEOUT, "LockAudio.AudioSyncRoot"));
        }

        public static LockItem Lock(object obj)
        {
            // The type name of obj serves as the description in deadlock messages.
            return (Lock(obj, C_LOCK_WAIT_TIMEOUT, obj.GetType().Name));
        }
        public static LockItem Lock(object obj, string description)
        {
            return (Lock(obj, C_LOCK_WAIT_TIMEOUT, description));
        }
        public static LockItem Lock(object obj, TimeSpan timeout, string description)
        {
            return (LockInternal(obj, timeout, description, 1));
        }
        /// <summary>
        /// On timeout, looks up the holder. If one is registered, it logs the dump, aborts the
        /// holding thread and retries, so attempts 1 to 4 each abort and retry and attempt 5 throws
        /// with the dump. If the monitor is held outside LockManager, there is no entry and it
        /// throws at once.
        /// </summary>
        private static LockItem LockInternal(object obj, TimeSpan timeout, string description, int attemptNo)
        {
            if (obj == null) throw new InvalidOperationException("NULL Locking object");
            if (!Monitor.TryEnter(obj, timeout))
            {
                LockItem li;
                lock (m_locks)
                {
                    m_locks.TryGetValue(obj, out li);
                }
                if (li != null)
                {
                    if (attemptNo < 5)
                    {
                        AudioLogger.WriteLog(new Exception("Deadlock detected on object " + description + Environment.NewLine + "Abort locking thread" + Environment.NewLine + li.GetCallDump()));
                        li.KillLockingThread();
                        return (LockInternal(obj, timeout, description, ++attemptNo));
                    }
                    else
                        throw (new Exception("Deadlock detected on object " + description + Environment.NewLine + li.GetCallDump()));
                }
                else
                    throw (new Exception("Deadlock detected on object " + description));
            }
            else
            {
                LockItem li;
                lock (m_locks)
                {
                    if (!m_locks.TryGetValue(obj, out li))
                    {
                        li = new LockItem(obj);
                        m_locks.Add(obj, li);
                    }
                }
                // Monitor is re-entrant, so the holding thread can lock again; each entry raises
                // the link count that Dispose counts back down.
                li.MonitorEnter();
                return (li);
            }
        }
        #endregion
        #region LockItem
        /// <summary>
        /// Represents share lock for object
        /// </summary>
        public class LockItem : IDisposable
        {
            private object m_obj;
            private int m_linkCount;
            private DateTime m_createTime;
            private DateTime m_lastTime;
            private Thread m_lockThread;

            public LockItem(object obj)
            {
                m_obj = obj;
                m_createTime = DateTime.Now;
            }
            /// <summary>
            /// Release lock
            /// </summary>
            public void Dispose()
            {
                // Each Dispose pairs with one MonitorEnter; once the count reaches zero m_obj is
                // nulled, so further Dispose calls do nothing.
                if (m_obj != null)
                {
                    // Kept locally because m_obj is nulled below before Monitor.Exit runs.
                    object obj = m_obj;
                    try
                    {
                        m_linkCount--;
                        if (m_linkCount == 0)
                        {
                            lock (m_locks)
                            {
                                m_locks.Remove(m_obj);
                                m_obj = null;
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // If the holder was asked to abort, as KillLockingThread does, the abort
                        // is cancelled here so the thread carries on after releasing, and a
                        // warning is logged.
                        if (m_lockThread == Thread.CurrentThread && (Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
                        {
                            Thread.ResetAbort();
                            AudioLogger.WriteLog(AudioLogSeverity.Warning, string.Format("LockManager: Thread [{0}] ResetAbort", Thread.CurrentThread.ManagedThreadId));
                        }
                    }
                    catch { }
                    try
                    {
                        Monitor.Exit(obj);
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Called after the monitor is entered and outside the m_locks lock; records the latest
            /// holder and time.
            /// </summary>
            internal void MonitorEnter()
            {
                m_linkCount++;
                m_lastTime = DateTime.Now;
                m_lockThread = Thread.CurrentThread;
            }
            internal void KillLockingThread()
            {
                try
                {
                    // Errors from the abort are ignored; LockInternal retries either way.
                    m_lockThread.Abort();
                }
                catch { }
            }
            /// <summary>
            /// "Locked Thread" is the caller that timed out and "Locking Thread" is the recorded
            /// holder; if capturing the holder's stack throws, its message is written instead.
            /// </summary>
            internal string GetCallDump()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Lock Date: " + DateTime.Now.ToString("d") + " " + DateTime.Now.ToString("HH:mm:ss.fff"));
                sb.AppendLine(string.Format("Locked Thread: [{0}] {1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name));
                sb.AppendLine(string.Format("Locking Thread: [{0}] {1}", m_lockThread.ManagedThreadId, m_lockThread.Name));
                sb.AppendLine("Create Lock: " + m_createTime.ToString("d") + " " + m_createTime.ToString("HH:mm:ss.fff"));
                sb.AppendLine("Last Lock: " + m_lastTime.ToString("d") + " " + m_lastTime.ToString("HH:mm:ss.fff"));
                sb.AppendLine("------------- Locking Thread Call Stack Begin --------------");
                try
                {
                    sb.Append(new StackTrace(m_lockThread, false).ToString());
                }
                catch (Exception exp)
                {
                    sb.AppendLine(exp.Message);
                }
                sb.AppendLine("------------- Locking Thread Call Stack End --------------");
                return (sb.ToString());
            }
        }
        #endregion
    }
}
