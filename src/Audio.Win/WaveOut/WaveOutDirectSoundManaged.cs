/*
 * Plays 16-bit stereo PCM through a DirectSound secondary buffer using the managed DirectX
 * wrapper, with a background worker feeding it. Init builds the format, the device, a two-block
 * looping buffer and two position notifications that share one AutoResetEvent, then starts
 * playerProcess. PlaySamples resamples input to the playback rate and cuts it into whole blocks,
 * which it queues under a lock on m_playerData. On each notification the worker writes the next
 * queued block, or silence, into the half of the ring that plays next. A wait timeout
 * resynchronises from the play cursor, and Dispose stops the worker and releases the DirectSound
 * objects.
 */
using GALVETIX.Audio.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using MSWaveFormat = Microsoft.DirectX.DirectSound.WaveFormat;

namespace GALVETIX.Audio.WaveOut
{
    /// <summary>
    /// Реализация IWaveOut для DirectSound с запуском управляемого кода DirectX
    /// </summary>
    internal class WaveOutDirectSoundManaged : IWaveOut
    {
        #region Constants

        /// <summary>
        /// Минимальный размер блока в мс.
        /// </summary>
        private const int C_MIN_BLOCK_MS = 60;

        /// <summary>
        /// Смщения события от начала блока
        /// </summary>
        private const int C_EVENT_OFFSET_MS = 20;

        /// <summary>
        /// Количество блоков воспроизведения
        /// </summary>
        private const int C_BLOCK_COUNT = 2;

        #endregion Constants

        #region Private fields

        /// <summary>
        /// Конвертор для воспроизведении
        /// </summary>
        private AudioConverter m_resampler;

        /// <summary>
        /// Формат воспроизведения
        /// </summary>
        private MSWaveFormat m_format;

        /// <summary>
        /// Событие просигнализирует, что пора смещать данные в буфере воспроизведения
        /// </summary>
        private AutoResetEvent m_playerDoneEvent;

        /// <summary>
        /// Флаг, показывающий открыто ли устройство
        /// </summary>
        private bool m_playerOpen;

        /// <summary>
        /// Размер блока в мс.
        /// </summary>
        private int m_blockSizeMs;

        /// <summary>
        /// Размер блока
        /// </summary>
        private int m_blockSize;

        /// <summary>
        /// Размер блока для смещения события
        /// </summary>
        private int m_eventOffsetSize;

        /// <summary>
        /// Буфер для воспроизведения
        /// </summary>
        private byte[] m_dataBuffer;

        /// <summary>
        /// Смещение записи в буфере
        /// </summary>
        private int m_bufferOffset;

        /// <summary>
        /// Интерфейс устройства
        /// </summary>
        private Microsoft.DirectX.DirectSound.Device m_player;

        /// <summary>
        /// Внутренний рабочий task
        /// </summary>
        private Task m_workTask;

        /// <summary>
        /// Данные для воспроизведения
        /// </summary>
        private Queue<byte[]> m_playerData;

        /// <summary>
        /// Буфер воспроизведения
        /// </summary>
        private Microsoft.DirectX.DirectSound.SecondaryBuffer m_buffer;

        /// <summary>
        /// Размер буфера воспроизведения
        /// </summary>
        private int m_playBufferSize;

        /// <summary>
        /// Нотификатор
        /// </summary>
        private Microsoft.DirectX.DirectSound.Notify m_notify;

        /// <summary>
        /// Флаг, сигнализирующий что началась запись в устройство
        /// </summary>
        private bool m_dataPlayed;

        /// <summary>
        /// Текущая позиция записи
        /// </summary>
        private int m_playCurPosition;

        /// <summary>
        /// Флаг завершения работы плеера
        /// </summary>
        private bool m_playerDone = true;

        /// <summary>
        /// Имя устройства
        /// </summary>
        private string m_playerName = string.Empty;

        /// <summary>
        /// Идентификатор устройства
        /// </summary>
        private Guid m_playerId = Guid.Empty;

        #endregion Private fields

        #region Ctor

        /// <summary>
        /// Конструктор
        /// </summary>
        public WaveOutDirectSoundManaged()
        {
            m_resampler = new AudioConverter();
            // The event starts unsignalled. Init registers its handle at both buffer notification
            // positions, and disposeInternal sets it to wake a worker blocked in WaitOne.
            m_playerDoneEvent = new AutoResetEvent(false);
            // Holds completed blocks of exactly m_blockSize bytes. Every access, including the
            // worker's, locks on this queue, so it must exist before Init or Open run.
            m_playerData = new Queue<byte[]>();
        }

        ~WaveOutDirectSoundManaged()
        {
            disposeInternal();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            disposeInternal();
        }

        #endregion Ctor

        /// <summary>
        /// Обязательное освобождение ресурсов
        /// </summary>
        private void disposeInternal()
        {
            // The done and closed flags are set first so playerProcess leaves its loop. Setting
            // the event then wakes the worker if it is waiting for a notification, so the Wait
            // below can return before its limit.
            m_playerDone = true;
            m_playerOpen = false;

            if (m_playerDoneEvent != null) 
                m_playerDoneEvent.Set();

            // The wait is capped at 100 ms; if the worker is still running after that, teardown
            // continues anyway.
            if (m_workTask != null && m_workTask.IsCompleted == false)
                m_workTask.Wait(100);

            m_workTask = null;

            // Notifier, buffer and device are disposed in that order, each in its own try so one
            // failure does not stop the rest. Each field is nulled, so a repeated call skips it.
            if (m_notify != null)
            {
                try { m_notify.Dispose(); }
                catch {}
                finally
                {
                    m_notify = null;
                }
            }

            if (m_buffer != null)
            {
                try { m_buffer.Dispose(); }
                catch {}
                finally
                {
                    m_buffer = null;
                }
            }

            if (m_player != null)
            {
                try { m_player.Dispose(); }
                catch {}
                finally
                {
                    m_player = null;
                }
            }

            if (m_playerDoneEvent != null)
            {
                try { m_playerDoneEvent.Dispose(); }
                catch { }
                finally
                {
                    m_playerDoneEvent = null;
                }
            }

            if (m_resampler != null)
            {
                try { m_resampler.Dispose(); }
                catch { }
                finally
                {
                    m_resampler = null;
                }
            }
        }

        #region IWaveOut

        /// <summary>
        /// Подготовка настройка устройства.
        /// После завершения устройство в состоянии ожидания
        /// </summary>
        public void Init(string playerName)
        {
            // Формат семпла
            m_format = new MSWaveFormat();
            m_format.BitsPerSample = 16;
            m_format.BlockAlign = 4;
            m_format.Channels = 2;
            m_format.SamplesPerSecond = AudioConfig.PlaybackSampleRate;
            m_format.AverageBytesPerSecond = m_format.SamplesPerSecond * 4;
            m_format.FormatTag = Microsoft.DirectX.DirectSound.WaveFormatTag.Pcm;

            // Настойка размера буфера
            m_blockSizeMs = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS);
            // At a playback rate of 48000 Hz, for example, a second is 192000 bytes. A 60 ms block
            // is then 11520 bytes, the 20 ms event offset is 3840 bytes and the two-block ring is
            // 23040 bytes.
            m_blockSize = m_format.AverageBytesPerSecond * m_blockSizeMs / 1000;
            m_eventOffsetSize = m_format.AverageBytesPerSecond * C_EVENT_OFFSET_MS / 1000;
            // The accumulation buffer is one block long; PlaySamples fills it and hands it to the
            // queue whole.
            m_dataBuffer = new byte[m_blockSize];

            // Открываем устройство
            Microsoft.DirectX.DirectSound.BufferDescription descr;
            Microsoft.DirectX.DirectSound.BufferPositionNotify[] notifyPositions;

            m_playerName = string.Empty;
            m_playerId = Guid.Empty;
            // With an empty name, m_playerId stays Guid.Empty and the worker is labelled
            // (Default). A name that FindPlayer cannot resolve aborts Init with an exception.
            if (string.IsNullOrEmpty(playerName) == false)
            {
                AudioDeviceInfo device = AudioDeviceInfo.FindPlayer(playerName);
                if (device == null)
                    throw new Exception(string.Format("Player '{0}' not found", playerName));

                m_playerName = device.Name;
                m_playerId = device.DeviceGuid;
            }

            m_player = new Microsoft.DirectX.DirectSound.Device(m_playerId);
            // SetCooperativeLevel needs a window handle, and the desktop window from user32 is
            // used.
            m_player.SetCooperativeLevel(GetDesktopWindow(), Microsoft.DirectX.DirectSound.CooperativeLevel.Priority);

            // The two blocks form a looping ring: while one half plays, the worker rewrites the
            // other.
            m_playBufferSize = m_blockSize * C_BLOCK_COUNT;
            descr = new Microsoft.DirectX.DirectSound.BufferDescription();
            descr.BufferBytes = m_playBufferSize;
            descr.Format = m_format;
            // Position notifications are needed for the notifier set up below, and
            // current-position reads are needed for PlayPosition in syncPlayBuffer. GlobalFocus
            // keeps the buffer audible while another window has focus.
            descr.ControlPositionNotify = true;
            descr.CanGetCurrentPosition = true;
            descr.GlobalFocus = true;
            m_buffer = new Microsoft.DirectX.DirectSound.SecondaryBuffer(descr, m_player);

            m_notify = new Microsoft.DirectX.DirectSound.Notify(m_buffer);
            notifyPositions = new Microsoft.DirectX.DirectSound.BufferPositionNotify[C_BLOCK_COUNT];
            for (int i = 0; i < notifyPositions.Length; i++)
            {
                notifyPositions[i] = new Microsoft.DirectX.DirectSound.BufferPositionNotify();
                // Each notification sits 20 ms before the end of its block, at 7680 and 19200 with
                // the example numbers, so the worker is signalled just before the other half
                // starts playing.
                notifyPositions[i].Offset = m_blockSize * (i + 1) - m_eventOffsetSize;
                // Both positions signal the same AutoResetEvent through its raw handle.
                // disposeInternal disposes the notifier and buffer before this event.
                notifyPositions[i].EventNotifyHandle = m_playerDoneEvent.SafeWaitHandle.DangerousGetHandle();
            }
            m_notify.SetNotificationPositions(notifyPositions);

            // Запускаем рабочий task
            m_playerDoneEvent.Reset();
            // The event is reset and m_playerDone is cleared before the task starts, because
            // playerProcess loops only while m_playerDone is false.
            m_playerDone = false;

            m_workTask = ThreadManager.StartTask(
                "Player " + (string.IsNullOrEmpty(m_playerName) ? "(Default)" : m_playerName),
                playerProcess);
        }

        /// <summary>
        /// Флаг, показывающий доступно ли устройство
        /// </summary>
        public bool Available
        {
            // True from the end of Init until the worker exits, either by error or by disposal.
            get { return m_playerDone == false; }
        }

        /// <summary>
        /// Открытие устройства
        /// </summary>
        public void Open()
        {
            // Queued blocks and any partial block are discarded so the session starts empty. An
            // idle worker sees m_playerOpen on its next 10 ms poll and starts the buffer.
            m_dataPlayed = false;
            lock (m_playerData)
            {
                m_playerData.Clear();
                m_bufferOffset = 0;
            }
            m_playerOpen = true;
        }

        /// <summary>
        /// Закрытие устройства
        /// </summary>
        public void Close()
        {
            // Only clears the flag. After its next wait the worker empties the queue and stops the
            // buffer.
            m_playerOpen = false;
        }

        /// <summary>
        /// Флаг, сигнализирующий что началась запись в устройство
        /// </summary>
        public bool IsDataPlayed
        {
            get { return m_dataPlayed; }
        }

        #endregion IWaveOut

        #region Public methods

        /// <summary>
        /// Частота дискретизации
        /// </summary>
        public int SampleRate
        {
            get { return m_format.SamplesPerSecond; }
        }

        /// <summary>
        /// Воспроизведение семпла
        /// </summary>
        /// <param name="sampleRate">Частота дискретизации</param>
        /// <param name="data">Данные семпла</param>
        public void PlaySamples(int sampleRate, byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            if (m_playerOpen == false)
                return;

            // если нужно, конвертум семпл
            if (sampleRate != m_format.SamplesPerSecond)
            {
                // Input is resampled before slicing, so queued blocks are always at the playback
                // rate. A null or empty result is logged and the chunk is dropped.
                data = m_resampler.Resample(sampleRate, m_format.SamplesPerSecond, m_format.Channels, data);
                if (data == null || data.Length == 0)
                {
                    AudioLogger.WriteLog(AudioLogSeverity.Error, "Player '" + m_playerName + "' resample error");
                    return;
                }
            }

            // добавляем семпл
            int inOffset = 0;
            lock (m_playerData)
            {
                // Copies across block boundaries. Take 11520-byte blocks with 9000 bytes already
                // filled: a 4000-byte chunk copies 2520 bytes, enqueues the full block, then
                // starts a new one with the remaining 1480 bytes. A tail shorter than a block
                // waits in m_dataBuffer for later calls.
                while (inOffset < data.Length)
                {
                    int count = Math.Min(m_dataBuffer.Length - m_bufferOffset, data.Length - inOffset);
                    Buffer.BlockCopy(data, inOffset, m_dataBuffer, m_bufferOffset, count);
                    inOffset += count;
                    m_bufferOffset += count;
                    if (m_bufferOffset >= m_dataBuffer.Length)
                    {
                        // The filled array itself goes to the queue and a fresh one is allocated,
                        // so the queued block is never written again here.
                        m_playerData.Enqueue(m_dataBuffer);
                        m_dataBuffer = new byte[m_blockSize];
                        m_bufferOffset = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Запуск воспроизведения буфера
        /// </summary>
        private void startPlayBuffer()
        {
            try
            {
                // A lost buffer must be restored before it can be written or played.
                if (m_buffer.Status.BufferLost)
                    m_buffer.Restore();

                m_buffer.SetCurrentPosition(0);
                byte[] bufferData = new byte[m_playBufferSize];
                // The whole ring is filled with silence and looping playback starts at 0, so
                // m_playCurPosition of 0 matches the half now playing.
                m_buffer.Write(0, bufferData, Microsoft.DirectX.DirectSound.LockFlag.EntireBuffer);
                m_playCurPosition = 0;
                m_buffer.Play(0, Microsoft.DirectX.DirectSound.BufferPlayFlags.Looping);
            }
            catch (Exception excp)
            {
                AudioLogger.WriteLog(excp, "Player '" + m_playerName + "' start error");
                // A start failure marks the player done, which ends the worker loop.
                m_playerDone = true;
            }
        }

        /// <summary>
        /// Досылка семпла
        /// </summary>
        private void shiftPlayBuffer()
        {
            try
            {
                // буфер потерян: восстанавливаем и запускаем заново
                if (m_buffer.Status.BufferLost)
                    startPlayBuffer();

                // The target is the half after the one last written. With two blocks it alternates
                // between m_blockSize and 0, wrapping exactly at m_playBufferSize.
                int pos = m_playCurPosition + m_blockSize;

                if (pos == m_playBufferSize)
                    pos = 0;

                byte[] data;
                lock (m_playerData)
                {
                    // With nothing queued, a block of silence overwrites the target half instead
                    // of leaving its earlier audio in the loop.
                    if (m_playerData.Count > 0)
                    {
                        data = m_playerData.Dequeue();
                    }
                    else
                    {
                        data = new byte[m_blockSize];
                    }
                }
                
                m_buffer.Write(pos, data, Microsoft.DirectX.DirectSound.LockFlag.None);
                m_playCurPosition = pos;
                // IsDataPlayed turns true after any successful block write, whether queued or
                // silent.
                m_dataPlayed = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Синхронизация аудио буфера
        /// </summary>
        private void syncPlayBuffer()
        {
            try
            {
                int curPos = m_buffer.PlayPosition;
                // Rounds the play cursor down to the start of the block now playing; a cursor of
                // 13000 with 11520-byte blocks gives 11520.
                int minPos = (curPos / m_blockSize) * m_blockSize;

                if (m_playCurPosition != minPos)
                {
                    m_playCurPosition = minPos;
                    // Here 11520 + 7680 = 19200 is at least 13000, so shiftPlayBuffer writes the
                    // other half at 23040, which wraps to 0.
                    if (m_playCurPosition + (m_blockSize - m_eventOffsetSize) >= curPos)  // заполняемая позиция уже воспроизводится
                        shiftPlayBuffer();
                }

                // The flag is cleared after every timeout, even when shiftPlayBuffer has just
                // written a block.
                m_dataPlayed = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Остановка воспроизведения 
        /// </summary>
        private void stopPlayBuffer()
        {
            // There is no try here, so a failure propagates to playerProcess, which logs it and
            // ends the worker.
            m_buffer.Stop();
            m_buffer.SetCurrentPosition(0);
            m_playCurPosition = 0;
        }

        /// <summary>
        /// Рабочий процесс
        /// </summary>
        private void playerProcess()
        {
            try
            {
                bool playing = false;

                while (m_playerDone == false)
                {
                    // ждем Event
                    if (playing)
                    {
                        // The timeout is two blocks' time, 120 ms with 60 ms blocks, so a miss
                        // means no notification arrived for a whole ring cycle.
                        bool eventOk = m_playerDoneEvent.WaitOne(m_blockSizeMs * C_BLOCK_COUNT);

                        if (m_playerOpen == false)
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
                            // A timed-out wait resynchronises from the play cursor; a signalled
                            // wait refills the next block.
                            if (eventOk == false)
                                syncPlayBuffer();
                            else
                                shiftPlayBuffer();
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
                            Thread.Sleep(10);
                    }
                }
            }
            catch (Exception excp)
            {
                AudioLogger.WriteLog(excp, "Player '" + m_playerName + "' exit by error");
            }

            // However the loop ends, Available becomes false afterwards.
            m_playerDone = true;
        }

        #endregion Public methods

        #region System calls

        /// <summary>
        /// Supplies the window handle passed to SetCooperativeLevel in Init.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        #endregion System calls
    }
}
