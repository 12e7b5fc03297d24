/*
 * Captures 16-bit mono PCM by calling DirectSound's COM interfaces directly, and hands it out as
 * arrays of at most one frame. Init pins the wave format, the buffer description and the
 * notification array, because native code holds their addresses. Still in Init, it creates the
 * capture object and a four-block buffer under the shared Native.SyncObject lock, then starts a
 * worker task. The worker starts or stops the looping buffer as Open and Close flip
 * m_recorderOpen, copies each notified block out through readBuffer and queues it. GetSamples
 * dequeues frames and runs the optional filter. Access violations from native calls are caught and
 * logged or rethrown wrapped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GALVETIX.Audio.DirectSound;
using GALVETIX.Audio.Filters;
using GALVETIX.Audio.Utils;
using GALVETIX.Lock;
using static GALVETIX.Audio.DirectSound.Native;

namespace GALVETIX.Audio.WaveIn
{
    public class WaveInDirectSoundNative : IWaveIn
    {
        /// <summary>
        /// A block covers at least this many ms whatever the frame size, and the worker's wait
        /// timeout derives from it.
        /// </summary>
        private const int C_MIN_BLOCK_MS = 60;
        private const int C_CHANNEL_COUNT = 1;

        private WaveFormat m_format;
        /// <summary>
        /// These handles keep the format, the description and the notification array pinned while
        /// native code points into them; disposeInternal frees them only after the COM objects are
        /// released.
        /// </summary>
        private GCHandle m_handleOnWaveFormat;
        private CaptureBufferDescription m_descr;
        private GCHandle m_handleOnDescr;
        private DirectSoundBufferPositionNotify[] m_notifyPositions;
        private GCHandle m_handleOnNotifyPositions;
        private AutoResetEvent m_recordDoneEvent;

        /// <summary>
        /// True before Init, after disposal and once the worker stops; Open, SamplesAvailable and
        /// GetSamples throw ObjectDisposedException while it is set.
        /// </summary>
        private bool m_recorderDone = true;
        /// <summary>
        /// Raised by Open and cleared by Close; the worker polls it to start and stop the buffer.
        /// </summary>
        private bool m_recorderOpen = false;

        private int m_blockSize = 0;
        private int m_sampleSize = 0;
        private int m_blockCount = 0;

        private IDirectSoundCapture m_recorder = null;
        private Task m_workTask = null;

        private Queue<byte[]> m_recorderData;

        private IDirectSoundCaptureBuffer m_buffer = null;
        private IDirectSoundNotify m_notify = null;

        private string m_recorderName = string.Empty;
        private Guid m_recorderId = Guid.Empty;

        private IAudioFilter m_filter = null;
        public WaveInDirectSoundNative()
        {
            m_recordDoneEvent = new AutoResetEvent(false);
            m_recorderData = new Queue<byte[]>();
        }

        #region IDisposable

        ~WaveInDirectSoundNative()
        {
            disposeInternal();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            disposeInternal();
        }

        #endregion

        #region IWaveIn

        public bool Available { get { return !m_recorderDone; } }

        /// <summary>
        /// The attribute lets the catch below receive an AccessViolationException from native
        /// calls, which it rethrows wrapped in a plain Exception.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void Init(string recorderName)
        {
            try
            {
                m_format = new WaveFormat(AudioConfig.RecordSampleRate, 16, C_CHANNEL_COUNT);
                m_sampleSize = m_format.AverageBytesPerSecond * AudioConfig.FrameSizeMs/1000;

                if (AudioConfig.FrameSizeMs < C_MIN_BLOCK_MS)
                {
                    // Blocks are 60 ms whatever the frame size, so a block need not hold a whole
                    // number of frames: at 16000 Hz with 25 ms frames, a frame is 800 bytes and a
                    // block 1920.
                    m_blockSize = m_format.AverageBytesPerSecond * C_MIN_BLOCK_MS / 1000;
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
                    AudioDeviceInfo recorder = AudioDeviceInfo.FindRecorder(recorderName);
                    if (recorder == null)
                    {
                        throw new Exception(string.Format("Recorder '{0}' not found",
                            recorderName));
                    }

                    m_recorderName = recorder.Name;
                    m_recorderId = recorder.DeviceGuid;
                }

                m_descr = new CaptureBufferDescription();

                // The structure carries its own size for native code; lpwfxFormat is filled before
                // m_descr is pinned, so the pinned object holds the format address.
                m_descr.dwSize = Marshal.SizeOf(m_descr);
                m_descr.dwBufferBytes = (uint)(m_blockSize * m_blockCount);
                m_descr.dwReserved = 0;

                m_handleOnWaveFormat = GCHandle.Alloc(m_format, GCHandleType.Pinned);
                m_descr.lpwfxFormat = m_handleOnWaveFormat.AddrOfPinnedObject();

                m_handleOnDescr = GCHandle.Alloc(m_descr, GCHandleType.Pinned);

                // Creation runs under the same shared lock that disposeInternal takes to release
                // these objects.
                using (LockManager.LockItem item = LockManager.Lock(Native.SyncObject))
                {
                    // Guid.Empty means no name was given, and IntPtr.Zero asks DirectSound for the
                    // default capture device.
                    if (m_recorderId == Guid.Empty)
                    {
                        Native.DirectSoundCaptureCreate(IntPtr.Zero, out m_recorder, IntPtr.Zero);
                    }
                    else
                    {
                        Native.DirectSoundCaptureCreate(m_recorderId, out m_recorder, IntPtr.Zero);
                    }
                    if (m_recorder == null)
                    {
                        throw new Exception(string.Format("Can't create recorder '{0}'", recorderName));
                    }
                    object hbuffer;
                    m_recorder.CreateCaptureBuffer(m_handleOnDescr.AddrOfPinnedObject(), out hbuffer, IntPtr.Zero);
                    m_buffer = (IDirectSoundCaptureBuffer)hbuffer;

                    m_notify = (IDirectSoundNotify)m_buffer;

                    m_notifyPositions = new DirectSoundBufferPositionNotify[m_blockCount];
                    // The array is pinned before it is filled; array elements are written in
                    // place, so the pointer passed below sees the final values.
                    m_handleOnNotifyPositions = GCHandle.Alloc(m_notifyPositions, GCHandleType.Pinned);
                    for (int i = 0; i < m_notifyPositions.Length; i++)
                    {
                        m_notifyPositions[i] = new DirectSoundBufferPositionNotify();
                        // Each notification sits on a block's last byte; with 1920-byte blocks the
                        // offsets are 1919, 3839, 5759 and 7679.
                        m_notifyPositions[i].dwOffset = (uint)(m_blockSize * (i + 1) - 1);
                        m_notifyPositions[i].hEventNotify = m_recordDoneEvent.SafeWaitHandle.DangerousGetHandle();
                    }

                    m_notify.SetNotificationPositions((uint)m_notifyPositions.Length,
                        Marshal.UnsafeAddrOfPinnedArrayElement(m_notifyPositions, 0));
                }

                m_recordDoneEvent.Reset();
                m_recorderDone = false;

                m_workTask = ThreadManager.StartTask("Recorder DirectX " + (string.IsNullOrEmpty(m_recorderName) ? "(Default)" : m_recorderName),
                    recorderProcess);
            }
            catch (AccessViolationException ex)
            {
                throw new Exception("DirectSound AccessViolation error", ex);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void disposeInternal()
        {
            // Teardown errors are logged, not thrown, since this also runs from the finalizer.
            try
            {
                // The flags are set and the event signalled first so a waiting worker wakes, sees
                // m_recorderDone and exits; it gets up to 100 ms before the COM objects are
                // released.
                m_recorderDone = true;
                m_recorderOpen = false;

                if (m_recordDoneEvent != null)
                {
                    m_recordDoneEvent.Set();
                }

                if (m_workTask != null && !m_workTask.IsCompleted)
                {
                    m_workTask.Wait(100);
                }

                m_workTask = null;

                using (LockManager.LockItem item = LockManager.Lock(Native.SyncObject))
                {
                    if (m_notify != null)
                    {
                        try
                        {
                            // the notify is an interface of the buffer's own COM object: released with it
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
                            // The buffer is stopped before its reference is released, and it is
                            // released before the capture object that created it.
                            m_buffer.Stop();
                            Marshal.ReleaseComObject(m_buffer);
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
                            Marshal.ReleaseComObject(m_recorder);
                        }
                        finally
                        {
                            m_recorder = null;
                        }
                    }
                }

                if (m_recordDoneEvent != null)
                {
                    try
                    {
                        try
                        {
                            m_recordDoneEvent.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        m_recordDoneEvent = null;
                    }
                }

                // Freed last, after the native objects that point into them are gone; IsAllocated
                // skips handles never allocated or already freed.
                if (m_handleOnWaveFormat.IsAllocated)
                {
                    m_handleOnWaveFormat.Free();
                }

                if (m_handleOnDescr.IsAllocated)
                {
                    m_handleOnDescr.Free();
                }

                if (m_handleOnNotifyPositions.IsAllocated)
                {
                    m_handleOnNotifyPositions.Free();
                }
            }
            catch (AccessViolationException ex)
            {
                AudioLogger.WriteLog(ex, "DirectSound AccessViolation error");
            }
            catch (Exception ex)
            {
                AudioLogger.WriteLog(ex);
            }
        }

        public void Open()
        {
            // Also true when the worker has stopped on its own, such as after repeated wait
            // timeouts.
            if (m_recorderDone)
            {
                throw new ObjectDisposedException(m_recorderName);
            }

            m_recorderOpen = true;
        }

        public void Close()
        {
            m_recorderOpen = false;
        }

        public int SampleRate { get { return m_format.SampleRate; } }

        public bool SamplesAvailable
        {
            get
            {
                if (m_recorderDone)
                {
                    throw new ObjectDisposedException(m_recorderName);
                }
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

        public byte[] GetSamples()
        {
            if (m_recorderDone)
            {
                throw new ObjectDisposedException(m_recorderName);
            }
            if (!m_recorderOpen)
            {
                return null;
            }
            byte[] samples;
            lock (m_recorderData)
            {
                if (m_recorderData.Count > 0)
                {
                    samples = m_recorderData.Dequeue();
                }
                else
                {
                    return null;
                }
            }
            if (samples == null)
            {
                return null;
            }
            if (m_filter != null)
            {
                m_filter.Filter(m_format.SampleRate, samples);
            }
            return samples;
        }

        public IAudioFilter Filter { get { return m_filter; } set { m_filter = value; } }

        #endregion

        [HandleProcessCorruptedStateExceptions]
        private void recorderProcess()
        {
            try
            {
                // With 20 ms frames this is max(20, 60) + 20 = 80 ms, a little over one block.
                int waitMs = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS) + 20;
                bool process = false;

                // Counts consecutive timed-out waits while capturing; any signal resets it, and a
                // third timeout in a row sets m_recorderDone, which ends the loop.
                int errorCount = 0;
                // One block, reused for every read; each frame is copied into a new array, so
                // queued data never shares it.
                byte[] recordedData = new byte[m_blockSize];

                int readOffset = 0;

                while (!m_recorderDone)
                {
                    if (process)
                    {
                        if (m_recordDoneEvent.WaitOne(waitMs))
                        {
                            errorCount = 0;

                            if (m_recorderDone)
                            {
                                break;
                            }

                            readBuffer(m_buffer, readOffset, recordedData);

                            // Offsets follow notification order and wrap: 0, 1920, 3840, 5760,
                            // then 0.
                            readOffset += m_blockSize;
                            if (readOffset >= m_blockSize * m_blockCount)
                            {
                                readOffset = 0;
                            }

                            // Close is acted on only after the next notified block is read; that
                            // block is dropped, the queue emptied and the buffer stopped.
                            if (!m_recorderOpen)
                            {
                                process = false;
                                lock (m_recorderData)
                                {
                                    m_recorderData.Clear();
                                }
                                m_buffer.Stop();
                                continue;
                            }

                            int offset = 0;
                            // With an 800-byte frame and a 1920-byte block this yields pieces of
                            // 800, 800 and 320 bytes, and Math.Min keeps the last piece inside the
                            // block.
                            while (offset < recordedData.Length)
                            {
                                byte[] samples = new byte[Math.Min(m_sampleSize, recordedData.Length - offset)];
                                Buffer.BlockCopy(recordedData, offset, samples, 0, samples.Length);
                                offset += samples.Length;
                                lock (m_recorderData)
                                {
                                    m_recorderData.Enqueue(samples);
                                }
                            }

                            continue;
                        }
                        if (m_recorderDone)
                        {
                            break;
                        }
                        else
                        {
                            errorCount++;
                            if (errorCount >= 3)
                            {
                                m_recorderDone = true;
                            }
                            continue;
                        }
                    }
                    // Reached only when not capturing: an open recorder clears stale frames and
                    // starts the buffer looping; otherwise it polls again after 10 ms.
                    if (m_recorderOpen)
                    {
                        process = true;
                        errorCount = 0;
                        lock (m_recorderData)
                        {
                            m_recorderData.Clear();
                        }
                        m_buffer.Start(DirectSoundCaptureFlags.DSCBSTART_LOOPING);
                    }
                    else
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                }
            }
            catch (AccessViolationException ex)
            {
                AudioLogger.WriteLog(ex, "DirectSound AccessViolation error");
            }
            catch (Exception ex)
            {
                AudioLogger.WriteLog(ex, "Recorder '" + m_recorderName + "' exit by error");
            }
            // However the loop ends, the recorder is marked done, so Available turns false and
            // later calls throw ObjectDisposedException.
            m_recorderDone = true;
        }

        /// <summary>
        /// Copies one block into data. The locked range can come back in two parts: the first part
        /// is copied up to data.Length, and the second fills whatever is left.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void readBuffer(IDirectSoundCaptureBuffer buffer, int offset, byte[] data)
        {
            try
            {
                IntPtr ptr1, ptr2;
                int sz1, sz2;

                buffer.Lock(offset, (uint)data.Length, out ptr1, out sz1, out ptr2, out sz2,
                    DirectSoundCaptureLockFlag.EntireBuffer);
                if (ptr1 != IntPtr.Zero)
                {
                    int copyCount = Math.Min(sz1, data.Length);
                    Marshal.Copy(ptr1, data, 0, copyCount);
                    if (ptr2 != IntPtr.Zero && copyCount < data.Length)
                    {
                        Marshal.Copy(ptr2, data, copyCount,
                            Math.Min(sz2, data.Length - copyCount));
                    }
                }
                buffer.Unlock(ptr1, sz1, ptr2, sz2);
            }
            catch (AccessViolationException ex)
            {
                // The recorder is marked done so the worker loop stops, and the error is rethrown
                // wrapped for recorderProcess to log.
                m_recorderDone = true;
                throw new Exception("DirectSound AccessViolation error", ex);
            }
        }
    }
}
