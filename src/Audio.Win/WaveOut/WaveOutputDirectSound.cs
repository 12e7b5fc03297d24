/*
 * Plays 16-bit stereo PCM through a DirectSound looping secondary buffer that is split into two
 * blocks and fed by a background thread. Init builds the device, the buffer and its position
 * notifications, then starts playerProcess. Open and Close only flip m_playerOpen, which the
 * thread polls to start or stop the looping buffer. PlaySamples resamples incoming data to the
 * output rate, cuts it into block-sized arrays and queues them under a lock on m_playerData. On
 * each notification, which fires shortly before a block boundary, the thread writes the next
 * queued block (or silence) into the half that plays next; a wait timeout instead resynchronises
 * to the play cursor.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX.DirectSound;
using System.Threading;

namespace GALVETIX.Audio.WaveOut
{
    internal class WaveOutputDirectSound : IWaveOut, IDisposable
    {
        #region Fields
        /// <summary>
        /// Lower bound for a block; Init uses the larger of this and AudioConfig.FrameSizeMs.
        /// </summary>
        private const int C_MIN_BLOCK_MS = 60; // Minimum block size in milliseconds
        /// <summary>
        /// Each notification sits this far before a block's end, which leaves this much playing
        /// time to write the following block.
        /// </summary>
        private const int C_EVENT_OFFSET_MS = 20; // Notification earlier by value in ms
        /// <summary>
        /// Sets the play buffer size in blocks, the number of notification positions and,
        /// multiplied by the block length, the worker's wait timeout.
        /// </summary>
        private const int C_BLOCK_COUNT = 2; // Count of blocks in play buffer

        private AudioConverter m_resampler;

        private int m_sampleRate = 8000;
        private string m_playerName = string.Empty;
        private Guid m_playerId = Guid.Empty;
        private WaveFormat m_format;
        /// <summary>
        /// Signalled by DirectSound at each notification position and by disposeInternal to wake
        /// the worker; auto-reset, so each signal releases one wait.
        /// </summary>
        private AutoResetEvent m_playerDoneEvent; // Event for buffer completion
        /// <summary>
        /// Set only on dispose or when the buffer fails to start; ends the worker loop.
        /// </summary>
        private bool m_playerDone; // Player completion and exit program
        /// <summary>
        /// Open and Close only change this flag; the worker acts on it at its next pass, and
        /// PlaySamples drops data while it is false.
        /// </summary>
        private bool m_playerOpen; // Player Opened

        private int m_blockSizeMs; // Buffer size in ms
        private int m_blockSize; // Buffer size in byte
        private int m_eventOffsetSize; // Event notification earlier by size in byte

        /// <summary>
        /// Block being filled by PlaySamples; it is replaced by a fresh array each time it is
        /// queued, so queued arrays are not written again.
        /// </summary>
        private byte[] m_dataBuffer; // Buffer to write data into queue
        private int m_bufferOffset; // Buffer offset in data buffer

        private Device m_player;
        private Thread m_workThread; // Work thread

        /// <summary>
        /// Full blocks waiting to be copied into the play buffer; it is also the lock object that
        /// guards m_dataBuffer and m_bufferOffset.
        /// </summary>
        private Queue<byte[]> m_playerData; // All written data blocks

        private SecondaryBuffer m_buffer; // Play buffer
        private int m_playBufferSize; // Play buffer size
        private Notify m_notify; // Synchronize object
        private bool m_dataPlayed; // Flag indication that total data in Play only occurs in buffer

        /// <summary>
        /// Byte offset of the block last written, or 0 after a start or stop; with two blocks it is
        /// only ever 0 or m_blockSize.
        /// </summary>
        private int m_playCurPosition; // Current write position in play buffer
        #endregion
        #region Calls
        public WaveOutputDirectSound()
        {
            m_resampler = new AudioConverter(); 
            m_playerDoneEvent = new AutoResetEvent(false);
            m_playerData = new Queue<byte[]>();
        }
        /// <summary>
        /// Releases the same resources when Dispose was never called.
        /// </summary>
        ~WaveOutputDirectSound()
        {
            disposeInternal();
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            disposeInternal();
        }
        /// <summary>
        /// Stops the worker first, then releases the notifications, the buffer they belong to and
        /// the device, in that order, followed by the event and the resampler. Each release
        /// swallows errors and nulls its field, so a repeated call skips what is already gone.
        /// </summary>
        private void disposeInternal()
        {
            m_playerDone = true;
            m_playerOpen = false;
            // Wakes the worker from its wait so it sees m_playerDone without waiting for the
            // timeout.
            if(m_playerDoneEvent != null) m_playerDoneEvent.Set();

            if (m_workThread != null && m_workThread.IsAlive)
            {
                // Waits at most 100 ms; the releases below run even if the worker has not exited
                // yet.
                m_workThread.Join(100);
            }
            m_workThread = null;
            if (m_notify != null)
            {
                try
                {
                    m_notify.Dispose();
                }
                catch { }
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
                catch { }
                finally
                {
                    m_buffer = null;
                }
            }
            if (m_player != null)
            {
                try
                {
                    m_player.Dispose();
                }
                catch { }
                finally
                {
                    m_player = null;
                }
            }
            if (m_playerDoneEvent != null)
            {
                try
                {
                    m_playerDoneEvent.Dispose();
                }
                catch { }
                finally
                {
                    m_playerDoneEvent = null;
                }
            }
            if (m_resampler != null)
            {
                try
                {
                    m_resampler.Dispose();
                }
                catch { }
                finally
                {
                    m_resampler = null;
                }
            }
        }
        #endregion
        #region Init
        /// <summary>
        /// Builds the output for a fixed 16-bit stereo format at sampleRate and starts the worker
        /// thread; playback begins only after Open. A non-empty playerName must match a device from
        /// AudioDeviceInfo, or an exception is thrown.
        /// </summary>
        public void Init(int sampleRate, string playerName)
        {
            m_sampleRate = sampleRate;

            m_format = new WaveFormat();
            m_format.BitsPerSample = 16;
            // 4 bytes per frame (2 channels of 2 bytes), which matches the rate * 4 byte rate
            // below.
            m_format.BlockAlign = 4;
            m_format.Channels = 2;
            m_format.SamplesPerSecond = m_sampleRate;
            m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * 4;
            m_format.FormatTag = WaveFormatTag.Pcm;

            m_blockSizeMs = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS);
            // Example at 8000 Hz with a 60 ms block: 32000 bytes/s * 60 / 1000 = 1920 bytes per
            // block; the 20 ms offset below works out to 640 bytes.
            m_blockSize = m_format.AverageBytesPerSecond * m_blockSizeMs / 1000;
            m_eventOffsetSize = m_format.AverageBytesPerSecond * C_EVENT_OFFSET_MS / 1000;

            m_dataBuffer = new byte[m_blockSize];

            m_playerName = string.Empty;
            m_playerId = Guid.Empty;
            if (!string.IsNullOrEmpty(playerName))
            {
                AudioDeviceInfo info = AudioDeviceInfo.FindPlayer(playerName);
                if (info == null) throw (new Exception(string.Format("Player '{0}' not found", playerName)));
                m_playerName = info.Name;
                m_playerId = info.DeviceGuid;
            }
            // m_playerId stays Guid.Empty when no name is given; the thread name then shows
            // "(Default)".
            m_player = new Device(m_playerId);
            // DirectSound needs a window for the cooperative level, so the desktop window is used
            // here.
            m_player.SetCooperativeLevel(GetDesktopWindow(), CooperativeLevel.Priority);

            m_playBufferSize = m_blockSize * C_BLOCK_COUNT;
            BufferDescription bufferDescription = new BufferDescription();
            bufferDescription.BufferBytes = m_playBufferSize;
            bufferDescription.Format = m_format;
            bufferDescription.ControlPositionNotify = true;
            bufferDescription.CanGetCurrentPosition = true;
            // GlobalFocus keeps the buffer audible when the application has no focused window.
            bufferDescription.GlobalFocus = true;
            m_buffer = new SecondaryBuffer(bufferDescription, m_player);

            m_notify = new Notify(m_buffer);
            BufferPositionNotify[] bufferPositionNotifies = new BufferPositionNotify[C_BLOCK_COUNT];
            for (int i = 0; i < bufferPositionNotifies.Length; i++)
            {
                bufferPositionNotifies[i] = new BufferPositionNotify();
                // Each position is one offset before its block's end. With 1920-byte blocks and a
                // 640-byte offset, the positions are 1280 and 3200 in a 3840-byte buffer.
                bufferPositionNotifies[i].Offset = m_blockSize * (i + 1) - m_eventOffsetSize;
                // All positions signal the same event, so the worker cannot tell which one fired
                // and tracks the block itself in m_playCurPosition.
                bufferPositionNotifies[i].EventNotifyHandle = m_playerDoneEvent.SafeWaitHandle.DangerousGetHandle();
            }
            m_notify.SetNotificationPositions(bufferPositionNotifies);

            // Clears any stale signal before the worker starts waiting.
            m_playerDoneEvent.Reset();
            m_workThread = AudioThreadManager.StartThread("Player " + (string.IsNullOrEmpty(m_playerName) ? "(Default)" : m_playerName), playerProcess);
        }
        #endregion
        #region Open/Close
        /// <summary>
        /// Drops queued blocks and any partial block so a new session starts empty; the worker
        /// starts the buffer on its next poll, within about 10 ms.
        /// </summary>
        public void Open()
        {
            m_dataPlayed = false;
            lock (m_playerData)
            {
                m_playerData.Clear();
                m_bufferOffset = 0;
            }
            m_playerOpen = true;
        }
        /// <summary>
        /// The worker notices on its next wake, up to two block lengths later, and then clears the
        /// queue and stops the buffer.
        /// </summary>
        public void Close()
        {
            m_playerOpen = false;
        }
        /// <summary>
        /// True once a block has been written into the play buffer since the last start or timeout
        /// resync; silent blocks count too.
        /// </summary>
        public bool IsDataPlayed { get { return (m_dataPlayed); } }
        public int OutSampleRate { get { return (m_sampleRate); } }
        #endregion
        #region Write
        /// <summary>
        /// Resampling keeps the output's channel count; a failed resample is logged and its data is
        /// dropped.
        /// </summary>
        public void PlaySamples(int sampleRate, byte[] data)
        {
            if (data == null || data.Length == 0) return;
            if (!m_playerOpen) return;

            if (sampleRate != m_sampleRate)
            {
                data = m_resampler.Resample(sampleRate, m_sampleRate, m_format.Channels, data);
                if (data == null || data.Length == 0)
                {
                    AudioLogger.WriteLog(AudioLogSeverity.Error, "Player '" + m_playerName + "' resample error");
                    return;
                }
            }

            int offset = 0;
            int cnt;
            lock (m_playerData)
            {
                while (offset < data.Length)
                {
                    // Copies as much as fits in the current block. Example: with 1920-byte blocks,
                    // 1000 bytes already held and 3000 incoming give copies of 920 (queued), then
                    // 1920 (queued), then 160 left pending until later calls fill the block.
                    cnt = Math.Min(m_dataBuffer.Length - m_bufferOffset, data.Length - offset);
                    System.Buffer.BlockCopy(data, offset, m_dataBuffer, m_bufferOffset, cnt);
                    offset += cnt;
                    m_bufferOffset += cnt;
                    if (m_bufferOffset >= m_dataBuffer.Length)
                    {
                        m_playerData.Enqueue(m_dataBuffer);
                        m_dataBuffer = new byte[m_blockSize];
                        m_bufferOffset = 0;
                    }
                }
            }
        }
        #endregion
        #region Play Buffer
        /// <summary>
        /// Starting playback buffer
        /// </summary>
        private void startPlayBuffer()
        {
            // Restores a lost buffer, fills the whole buffer with silence so stale audio is not
            // heard, and starts looping from 0; any failure ends the worker by setting
            // m_playerDone.
            try
            {
                if (m_buffer.Status.BufferLost) m_buffer.Restore();
                m_buffer.SetCurrentPosition(0);
                byte[] data = new byte[m_playBufferSize];
                m_buffer.Write(0, data, LockFlag.EntireBuffer);
                m_playCurPosition = 0;
                m_buffer.Play(0, BufferPlayFlags.Looping);
            }
            catch (Exception exp)
            {
                AudioLogger.WriteLog(exp, "Player '" + m_playerName + "' start error");
                m_playerDone = true;
            }
        }
        /// <summary>
        /// Shift playback buffer
        /// </summary>
        private void shiftPlayBuffer()
        {
            try
            {
                // startPlayBuffer resets m_playCurPosition to 0, so after a restart the next write
                // goes to the second block.
                if (m_buffer.Status.BufferLost) startPlayBuffer(); // Lost buffer: restore and play it again
                // Targets the block after the one last written and wraps at the buffer end; with
                // two blocks this alternates between 0 and m_blockSize.
                int pos = m_playCurPosition + m_blockSize;
                if (pos == m_playBufferSize) pos = 0;
                byte[] data;
                lock (m_playerData)
                {
                    if (m_playerData.Count > 0)
                    {
                        data = m_playerData.Dequeue();
                    }
                    else
                    {
                        // An empty queue yields a silent block, so old data in that half is not
                        // replayed.
                        data = new byte[m_blockSize];
                    }
                }
                m_buffer.Write(pos, data, LockFlag.None);
                m_playCurPosition = pos;
                m_dataPlayed = true;
            }
            catch { }
        }
        /// <summary>
        /// Synchronization of the play in case of an error messages on delay
        /// </summary>
        private void syncPlayBuffer()
        {
            // Runs on a wait timeout. It rounds the play cursor down to its block start; if that
            // differs from the tracked block, it adopts it and refills the next block when the
            // cursor is still before that block's notification point. Example: a cursor at 2500
            // with 1920-byte blocks gives block start 1920, and 1920 + 1280 = 3200 >= 2500, so the
            // block at 0 is refilled.
            try
            {
                int curPos = m_buffer.PlayPosition;
                int minPos = curPos / m_blockSize * m_blockSize;
                if (m_playCurPosition != minPos)
                {
                    m_playCurPosition = minPos;
                    if (m_playCurPosition + (m_blockSize - m_eventOffsetSize) >= curPos)
                    {
                        shiftPlayBuffer();
                    }
                }
                // Cleared even after the shift above, so IsDataPlayed is false after every resync.
                m_dataPlayed = false;
            }
            catch { }
        }
        /// <summary>
        /// Has no error handling; an exception reaches playerProcess and ends the worker.
        /// </summary>
        private void stopPlayBuffer()
        {
            m_buffer.Stop();
            m_buffer.SetCurrentPosition(0);
            m_playCurPosition = 0;
        }

        #endregion
        #region Player Process
        /// <summary>
        /// While idle, the loop polls m_playerOpen every 10 ms. While playing, it waits for a
        /// notification for up to two block lengths (120 ms with 60 ms blocks), then stops, shifts
        /// or resyncs. It ends when m_playerDone is set, or on an exception, which is logged.
        /// </summary>
        private void playerProcess()
        {
            try
            {
                bool playing = false;
                while(!m_playerDone)
                {
                    if (playing)
                    {
                        bool eventOk = m_playerDoneEvent.WaitOne(m_blockSizeMs * C_BLOCK_COUNT);
                        // Checked after every wake, so Close takes effect within one wait period.
                        if (!m_playerOpen)
                        {
                            playing = false;
                            lock (m_playerData)
                            {
                                m_playerData.Clear();
                                m_bufferOffset = 0;
                            }
                            stopPlayBuffer();
                        }
                        else
                        {
                            if (!eventOk)
                            {
                                syncPlayBuffer();
                            }
                            else
                            {
                                shiftPlayBuffer();
                            }
                        }
                    }
                    else
                    {
                        if (m_playerOpen)
                        {
                            playing = true;
                            m_dataPlayed = false;
                            startPlayBuffer();
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                AudioLogger.WriteLog(exp, "Player '" + m_playerName + "' exit by error");
            }
        }
        #endregion
        #region WinApi
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
        private static extern IntPtr GetDesktopWindow();
        #endregion
    }
}
