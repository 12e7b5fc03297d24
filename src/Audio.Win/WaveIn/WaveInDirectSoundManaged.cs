/*
 * Captures 16-bit mono PCM from a DirectSound device through the managed DirectX wrapper and hands
 * it out as frame-sized byte arrays. Init builds a looping capture buffer of four blocks, with a
 * notification at the last byte of each block, all on one AutoResetEvent, and then starts a worker
 * task. The worker starts or stops the buffer as Open and Close flip m_recorderOpen, reads each
 * completed block and queues it frame by frame. GetSamples dequeues those frames on the caller's
 * thread and runs the optional filter. The worker, Available and disposeInternal all share
 * m_recorderDone, and setting it ends the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DirectX.DirectSound;
using GALVETIX.Audio.Filters;
using GALVETIX.Audio.Utils;

namespace GALVETIX.Audio.WaveIn
{
    public class WaveInDirectSoundManaged : IWaveIn
    {
        /// <summary>
        /// Lower limit on a block's length in ms: shorter frames are grouped so one notification
        /// covers at least this much audio, and the worker's wait timeout is derived from it.
        /// </summary>
        private const int C_MIN_BLOCK_MS = 60;

        private WaveFormat m_format;
        /// <summary>
        /// DirectSound signals this at every block boundary, and disposeInternal signals it to wake
        /// the worker; being auto-reset, each WaitOne consumes one signal.
        /// </summary>
        private AutoResetEvent m_recordDoneEvent;
        private bool m_recorderDone = true;
        /// <summary>
        /// Set by Open and cleared by Close; the worker polls it to start and stop the buffer, and
        /// readers get nothing while it is false.
        /// </summary>
        private bool m_recorderOpen = false;

        /// <summary>
        /// m_sampleSize is the byte length of one frame given to callers, m_blockSize the bytes
        /// read per notification, and m_blockCount the number of blocks in the ring buffer.
        /// </summary>
        private int m_blockSize = 0;
        private int m_sampleSize = 0;
        private int m_blockCount = 0;

        private Capture m_recorder = null;
        private Task m_workTask = null;

        /// <summary>
        /// Filled by the worker and drained by callers on other threads, so every access locks the
        /// queue itself.
        /// </summary>
        private Queue<byte[]> m_recorderData;

        private CaptureBuffer m_buffer = null;
        private Notify m_notify = null;

        private string m_recorderName = string.Empty;
        private Guid m_recorderId = Guid.Empty;

        private IAudioFilter m_filter = null;
        public WaveInDirectSoundManaged()
        {
            m_recordDoneEvent = new AutoResetEvent(false);
            m_recorderData = new Queue<byte[]>();
        }

        ~WaveInDirectSoundManaged()
        {
            disposeInternal();
        }

        #region IWaveIn

        public bool Available { get { return !m_recorderDone; } }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            disposeInternal();
        }

        /// <summary>
        /// Must run before frames can arrive, and throws if a named recorder is not found. At 16000
        /// Hz with 20 ms frames this gives 32000 bytes per second, 640-byte frames, 1920-byte
        /// blocks and a 7680-byte buffer.
        /// </summary>
        public void Init(string recorderName)
        {
            m_format = new WaveFormat();
            m_format.BitsPerSample = 16;
            m_format.BlockAlign = 2;
            m_format.Channels = 1;
            m_format.SamplesPerSecond = AudioConfig.RecordSampleRate;
            m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * 2;
            m_format.FormatTag = WaveFormatTag.Pcm;

            m_sampleSize = m_format.AverageBytesPerSecond * AudioConfig.FrameSizeMs / 1000;

            if (AudioConfig.FrameSizeMs < C_MIN_BLOCK_MS)
            {
                // Rounds the frame count up so a block is at least 60 ms and always a whole number
                // of frames; with 25 ms frames (60 + 24) / 25 = 3 frames, which is 75 ms.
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
                AudioDeviceInfo recorder = AudioDeviceInfo.FindRecorder(recorderName);
                if (recorder == null)
                {
                    throw new Exception(string.Format("Recorder '{0}' not found",
                        recorderName));
                }

                m_recorderName = recorder.Name;
                m_recorderId = recorder.DeviceGuid;
            }

            m_recorder = new Capture(m_recorderId);

            CaptureBufferDescription descr = new CaptureBufferDescription();

            descr.BufferBytes = m_blockSize * m_blockCount;
            descr.WaveMapped = true;
            descr.Format = m_format;

            m_buffer = new CaptureBuffer(descr, m_recorder);

            m_notify = new Notify(m_buffer);
            BufferPositionNotify[] positionNotify = new BufferPositionNotify[m_blockCount];
            for (int i = 0; i < positionNotify.Length; i++)
            {
                positionNotify[i] = new BufferPositionNotify();
                // Each notification sits on a block's last byte, so a signal means the block at
                // the worker's read offset is complete; for 1920-byte blocks the offsets are 1919,
                // 3839, 5759 and 7679.
                positionNotify[i].Offset = m_blockSize * (i + 1) - 1;
                positionNotify[i].EventNotifyHandle = m_recordDoneEvent.SafeWaitHandle.DangerousGetHandle();
            }
            m_notify.SetNotificationPositions(positionNotify);
            m_recordDoneEvent.Reset();
            m_recorderDone = false;

            m_workTask = ThreadManager.StartTask("Recorder DirectX " + (string.IsNullOrEmpty(m_recorderName) ? "(Default)" : m_recorderName),
                recorderProcess);
        }

        private void disposeInternal()
        {
            // The flags are set and the event signalled first so a worker blocked in WaitOne
            // wakes, sees m_recorderDone and breaks; it gets up to 100 ms before the DirectSound
            // objects are disposed.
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

            // Each object is disposed in its own try, so an exception from one is swallowed and
            // the rest are still released and nulled.
            if (m_notify != null)
            {
                try
                {
                    m_notify.Dispose();
                }
                catch
                {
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
                    m_buffer.Dispose();
                }
                catch
                {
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
                    m_recorder.Dispose();
                }
                catch
                {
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
                    m_recordDoneEvent.Dispose();
                }
                catch
                {
                }
                finally
                {
                    m_recordDoneEvent = null;
                }
            }
        }

        /// <summary>
        /// Only raises the flag; the worker notices within about 10 ms, clears queued frames and
        /// starts the buffer looping.
        /// </summary>
        public void Open()
        {
            m_recorderOpen = true;
        }

        public void Close()
        {
            m_recorderOpen = false;
        }

        public int SampleRate { get { return m_format.SamplesPerSecond; } }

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

        public byte[] GetSamples()
        {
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
                m_filter.Filter(m_format.SamplesPerSecond, samples);
            }
            return samples;
        }

        public IAudioFilter Filter { get { return m_filter; } set { m_filter = value; } }

        #endregion

        private void recorderProcess()
        {
            // A little longer than one block, for example max(20, 60) + 20 = 80 ms; a timeout
            // simply loops back to wait again.
            int waitMs = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS) + 20;
            bool process = false;
            try
            {
                // Reused for each block: the position is rewound before every read so the new
                // block overwrites the old one.
                MemoryStream dataStream = new MemoryStream(m_blockSize);

                int readOffset = 0;

                while (!m_recorderDone)
                {
                    if (process)
                    {
                        if (m_recordDoneEvent.WaitOne(waitMs))
                        {
                            if (m_recorderDone)
                            {
                                break;
                            }

                            dataStream.Position = 0;

                            m_buffer.Read(readOffset, dataStream, m_blockSize, LockFlag.None);

                            // Steps through the blocks in notification order and wraps after the
                            // last: 0, 1920, 3840, 5760, then 0.
                            readOffset += m_blockSize;
                            if (readOffset >= m_blockSize * m_blockCount)
                            {
                                readOffset = 0;
                            }

                            dataStream.Position = 0;

                            // Close takes effect only here, after a block is read, so that block
                            // is dropped along with anything still queued.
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

                            // Because a block is a whole number of frames, a 1920-byte block
                            // splits into exactly three 640-byte arrays.
                            while (dataStream.Position < dataStream.Length)
                            {
                                byte[] samples = new byte[m_sampleSize];
                                dataStream.Read(samples, 0, m_sampleSize);
                                lock (m_recorderData)
                                {
                                    m_recorderData.Enqueue(samples);
                                }
                            }
                        }
                    }
                    else if (m_recorderOpen)
                    {
                        process = true;
                        lock (m_recorderData)
                        {
                            m_recorderData.Clear();
                        }
                        m_buffer.Start(true);
                    }
                    else
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the worker; it is logged, and m_recorderDone is then set so
                // Available turns false.
                AudioLogger.WriteLog(ex, "Recorder '" + m_recorderName + "' exit by error");
            }
            m_recorderDone = true;
        }
    }
}
