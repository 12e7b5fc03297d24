/*
 * Plays 16-bit stereo PCM by calling DirectSound COM interfaces directly, with a background worker
 * feeding a two-block looping buffer. Init pins the wave format, buffer description and
 * notification array, then creates the device and buffer under the shared DirectSoundNativeApi
 * lock. It registers notifications at the start of each block on one AutoResetEvent and starts
 * playerProcess. PlaySamples resamples input, cuts it into whole blocks and queues them under a
 * lock on m_playerData, clearing the queue once it holds ten blocks. Each notification makes the
 * worker write the next block, or silence, clear of DirectSound's write cursor, while a wait
 * timeout restarts playback. Access violations from native calls stop the player and are either
 * logged or rethrown wrapped.
 */
using GALVETIX.Audio.DirectSound.Native;
using GALVETIX.Audio.Utils;
using GALVETIX.Lock;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GALVETIX.Audio.WaveOut
{
    /// <summary>
    /// Реализация IWaveOut для DirectSound с запуском нативного кода DirectSound
    /// </summary>
    internal class WaveOutDirectSoundNative : IWaveOut
    {
        #region Constants

        /// <summary>
        /// Минимальный размер блока в мс.
        /// </summary>
        private const int C_MIN_BLOCK_MS = 60;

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
        private WaveFormat m_format;

        /// <summary>
        /// Закрепление формата семпла в памяти
        /// </summary>
        private GCHandle m_handleOnWaveFormat;

        /// <summary>
        /// Описание буфера воспроизведения
        /// </summary>
        private BufferDescription m_descr;

        /// <summary>
        /// Закрепление описания буфера в памяти
        /// </summary>
        private GCHandle m_handleOnDescr;

        /// <summary>
        /// Позиции нотификаций
        /// </summary>
        private DirectSoundBufferPositionNotify[] m_notifyPositions;

        /// <summary>
        /// Закрепление позиций нотификаций в памяти
        /// </summary>
        private GCHandle m_handleOnNotifyPositions;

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
        /// Накопительный буфер
        /// </summary>
        private byte[] m_dataBuffer;

        /// <summary>
        /// Смещение записи в буфере
        /// </summary>
        private int m_bufferOffset;

        /// <summary>
        /// Интерфейс устройства
        /// </summary>
        private IDirectSound m_player;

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
        private IDirectSoundBuffer m_buffer;

        /// <summary>
        /// Размер буфера воспроизведения
        /// </summary>
        private int m_playBufferSize;

        /// <summary>
        /// Нотификатор
        /// </summary>
        private IDirectSoundNotify m_notify;

        /// <summary>
        /// Флаг, сигнализирующий что началась запись в устройство
        /// </summary>
        private bool m_dataPlayed;

        /// <summary>
        /// Прошлая позиция записи
        /// </summary>
        private int m_lastWritePosition;

        /// <summary>
        /// Счетчик холостых нотификаций
        /// Нужен для отключения плеера, когда возникают проблемы в работе устройства
        /// </summary>
        private int m_nodataCount;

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
        public WaveOutDirectSoundNative()
        {
            m_resampler = new AudioConverter();
            // Its raw handle is registered at both notification positions in Init, and
            // disposeInternal sets it to wake the worker.
            m_playerDoneEvent = new AutoResetEvent(false);
            // Holds completed blocks of m_blockSize bytes. The worker and PlaySamples both lock on
            // this queue, so it must exist before Init runs.
            m_playerData = new Queue<byte[]>();
        }

        ~WaveOutDirectSoundNative()
        {
            // Finalization runs the same guarded teardown as Dispose.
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
        /// (На всякий случай защищаем освобождение самых важных ресурсов)
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void disposeInternal()
        {
            // HandleProcessCorruptedStateExceptions lets the catch blocks below receive an
            // AccessViolationException raised by native code, so it is logged rather than left
            // unhandled.
            try
            {
                // The flags are set before the event so the woken worker leaves its loop. The wait
                // for it is capped at 100 ms.
                m_playerDone = true;
                m_playerOpen = false;

                if (m_playerDoneEvent != null)
                    m_playerDoneEvent.Set();

                if (m_workTask != null && !m_workTask.IsCompleted)
                    m_workTask.Wait(100);

                m_workTask = null;

                // The COM releases run under DirectSoundNativeApi.SyncObject, the same lock Init
                // holds while creating these objects.
                using (LockManager.LockItem syncObj = LockManager.Lock(DirectSoundNativeApi.SyncObject))
                {
                    if (m_notify != null)
                    {
                        try
                        {
                            // нотификатор - интерфейс того же COM объекта, что и буфер: освобождается вместе с ним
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
                            // The buffer is stopped before its COM reference is released, and it
                            // is released before the device that created it.
                            m_buffer.Stop();
                            Marshal.ReleaseComObject(m_buffer);
                        }
                        finally
                        {
                            m_buffer = null;
                        }
                    }

                    if (m_player != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(m_player);
                        }
                        finally
                        {
                            m_player = null;
                        }
                    }
                }

                // The event and resampler are disposed outside the lock, each with its own
                // exceptions swallowed and its field nulled so a repeated call skips it.
                if (m_playerDoneEvent != null)
                {
                    try
                    {
                        try
                        {
                            m_playerDoneEvent.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        m_playerDoneEvent = null;
                    }
                }

                if (m_resampler != null)
                {
                    try
                    {
                        try
                        {
                            m_resampler.Dispose();
                        }
                        catch { }
                    }
                    finally
                    {
                        m_resampler = null;
                    }
                }

                // The pinned handles are freed last, after the buffer that was given their
                // addresses is released. IsAllocated makes a repeated call skip them.
                if (m_handleOnWaveFormat.IsAllocated)
                    m_handleOnWaveFormat.Free();

                if (m_handleOnDescr.IsAllocated)
                    m_handleOnDescr.Free();

                if (m_handleOnNotifyPositions.IsAllocated)
                    m_handleOnNotifyPositions.Free();
            }
            catch (AccessViolationException excp)
            {
                // An access violation from any step above ends teardown at that point and is only
                // logged.
                AudioLogger.WriteLog(excp, "DirectSound AccessViolation error");
            }
            catch (Exception excp)
            {
                AudioLogger.WriteLog(excp);
            }
        }

        #region IWaveOut

        /// <summary>
        /// Флаг, показывающий доступно ли устройство
        /// </summary>
        public bool Available
        {
            // True from the end of Init until the worker exits or the player is disposed.
            get { return !m_playerDone; }
        }

        /// <summary>
        /// Подготовка настройка устройства.
        /// После завершения устройство в состоянии ожидания
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void Init(string playerName)
        {
            try
            {
                // Формат семпла
                m_format = new WaveFormat(AudioConfig.PlaybackSampleRate, 16, 2);

                // Настойка размера буфера
                m_blockSizeMs = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS);
                // Each frame is 4 bytes, two channels of 16 bits. At 48000 Hz a 60 ms block is
                // 192000 × 60 / 1000 = 11520 bytes, and the ring is 23040 bytes.
                int averageBytesPerSecond = m_format.SampleRate * 4;
                m_blockSize = averageBytesPerSecond * m_blockSizeMs / 1000;
                m_dataBuffer = new byte[m_blockSize];

                // Получаем guid устройства по имени
                m_playerName = string.Empty;
                m_playerId = Guid.Empty;
                // With an empty name, m_playerId stays Guid.Empty, which selects the IntPtr.Zero
                // form of DirectSoundCreate below. An unknown name aborts Init with an exception.
                if (string.IsNullOrEmpty(playerName) == false)
                {
                    AudioDeviceInfo device = AudioDeviceInfo.FindPlayer(playerName);
                    if (device == null)
                        throw new Exception(string.Format("Player '{0}' not found", playerName));

                    m_playerName = device.Name;
                    m_playerId = device.DeviceGuid;
                }

                // Открываем устройство
                m_playBufferSize = m_blockSize * C_BLOCK_COUNT;
                m_descr = new BufferDescription();
                // DirectSound expects dwSize to hold the structure's size, taken here from its
                // marshalled layout.
                m_descr.dwSize = Marshal.SizeOf(m_descr);
                m_descr.dwBufferBytes = (uint)m_playBufferSize;
                // The flags ask for volume control and position notifications. They also keep the
                // buffer audible while other applications have focus and request the more accurate
                // position reporting used by GetCurrentPosition in shiftPlayBuffer.
                m_descr.dwFlags = DirectSoundBufferCaps.DSBCAPS_CTRLVOLUME
                    | DirectSoundBufferCaps.DSBCAPS_CTRLPOSITIONNOTIFY
                    | DirectSoundBufferCaps.DSBCAPS_STICKYFOCUS
                    | DirectSoundBufferCaps.DSBCAPS_GLOBALFOCUS
                    | DirectSoundBufferCaps.DSBCAPS_GETCURRENTPOSITION2;
                m_descr.dwReserved = 0;
                // The format is pinned so the address stored in lpwfxFormat stays fixed while
                // native code reads it. The handle is freed only in disposeInternal.
                m_handleOnWaveFormat = GCHandle.Alloc(m_format, GCHandleType.Pinned);
                m_descr.lpwfxFormat = m_handleOnWaveFormat.AddrOfPinnedObject();
                m_descr.guidAlgo = Guid.Empty;
                // The description is pinned too, and CreateSoundBuffer receives its pinned
                // address.
                m_handleOnDescr = GCHandle.Alloc(m_descr, GCHandleType.Pinned);

                // Device and buffer creation run under the same DirectSoundNativeApi lock that
                // disposeInternal takes for their release.
                using (LockManager.LockItem syncObj = LockManager.Lock(DirectSoundNativeApi.SyncObject))
                {
                    if (m_playerId == Guid.Empty)
                        DirectSoundNativeApi.DirectSoundCreate(IntPtr.Zero, out m_player, IntPtr.Zero);
                    else
                        DirectSoundNativeApi.DirectSoundCreate(m_playerId, out m_player, IntPtr.Zero);

                    // Priority cooperative level is set against the desktop window handle.
                    m_player.SetCooperativeLevel(DirectSoundNativeApi.GetDesktopWindow(), DirectSoundCooperativeLevel.DSSCL_PRIORITY);

                    object resultBuffer = null;
                    m_player.CreateSoundBuffer(m_handleOnDescr.AddrOfPinnedObject(), out resultBuffer, IntPtr.Zero);
                    m_buffer = (IDirectSoundBuffer)resultBuffer;
                    // The notify interface is a cast of the buffer's COM object, so
                    // disposeInternal only nulls it.
                    m_notify = (IDirectSoundNotify)m_buffer;

                    //описываем позиции возвращаемых нотификаций
                    m_notifyPositions = new DirectSoundBufferPositionNotify[C_BLOCK_COUNT];
                    // The array is pinned before it is filled. The element writes below go into
                    // that pinned array, whose address SetNotificationPositions receives.
                    m_handleOnNotifyPositions = GCHandle.Alloc(m_notifyPositions, GCHandleType.Pinned);
                    for (int i = 0; i < m_notifyPositions.Length; i++)
                    {
                        m_notifyPositions[i] = new DirectSoundBufferPositionNotify();
                        // Notifications sit at the start of each block, offsets 0 and m_blockSize,
                        // so the event fires as playback enters either half.
                        m_notifyPositions[i].dwOffset = (uint)(m_blockSize * i);
                        // Both positions signal the one AutoResetEvent through its raw handle.
                        m_notifyPositions[i].hEventNotify = m_playerDoneEvent.SafeWaitHandle.DangerousGetHandle();
                    }
                    m_notify.SetNotificationPositions((uint)m_notifyPositions.Length, Marshal.UnsafeAddrOfPinnedArrayElement(m_notifyPositions, 0));
                }

                // Запускаем рабочий task
                m_playerDoneEvent.Reset();
                // Cleared before the task starts, because playerProcess loops only while
                // m_playerDone is false.
                m_playerDone = false;

                m_workTask = ThreadManager.StartTask(
                    "Player DirectX " + (string.IsNullOrEmpty(m_playerName) ? "(Default)" : m_playerName),
                    playerProcess);
            }
            catch (AccessViolationException excp)
            {
                // An access violation during setup reaches the caller wrapped in a new
                // AccessViolationException; other exceptions pass through unchanged.
                throw new AccessViolationException("DirectSound AccessViolation error", excp);
            }
        }

        /// <summary>
        /// Открытие устройства
        /// </summary>
        public void Open()
        {
            m_dataPlayed = false;
            lock (m_playerData)
            {
                m_playerData.Clear();
                // A fresh accumulation array replaces any partial block, so no bytes from an
                // earlier session are queued later.
                m_dataBuffer = new byte[m_blockSize];
                m_bufferOffset = 0;
            }

            m_playerOpen = true;
        }

        /// <summary>
        /// Закрытие устройства
        /// </summary>
        public void Close()
        {
            // Only clears the flag. After its next wake-up the worker empties the queue and stops
            // the buffer.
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
            // Reads m_format, so it needs Init to have run.
            get { return m_format.SampleRate; }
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

            // Input arriving while closed is dropped, not queued.
            if (m_playerOpen == false)
                return;

            // если нужно, конвертум семпл
            if (sampleRate != m_format.SampleRate)
            {
                // Input is resampled to the playback rate; a null or empty result is logged and
                // the chunk is dropped.
                data = m_resampler.Resample(sampleRate, m_format.SampleRate, m_format.Channels, data);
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
                // Copies across block boundaries. A tail shorter than a block stays in
                // m_dataBuffer until later calls complete it.
                while (inOffset < data.Length)
                {
                    int count = Math.Min(m_dataBuffer.Length - m_bufferOffset, data.Length - inOffset);
                    Buffer.BlockCopy(data, inOffset, m_dataBuffer, m_bufferOffset, count);
                    inOffset += count;
                    m_bufferOffset += count;
                    if (m_bufferOffset >= m_dataBuffer.Length)
                    {
                        // If 10 blocks are already queued when a block completes (600 ms with 60
                        // ms blocks), the whole queue is discarded and only the new block is kept.
                        // This bounds the backlog when input outruns playback.
                        if (m_playerData.Count >= 10)
                            m_playerData.Clear();   // переполнение
                        m_playerData.Enqueue(m_dataBuffer);

                        // The filled array goes to the queue and a new one is allocated for the
                        // next block.
                        m_dataBuffer = new byte[m_blockSize];
                        m_bufferOffset = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Запись данных в буфер воспроизведения
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void writeBuffer(IDirectSoundBuffer buffer, int offset, byte[] data)
        {
            try
            {
                IntPtr audioPtr1, audioPtr2;
                int bytes1, bytes2;
                int track1Size = 0, track2Size = 0;

                // The lock returns up to two pointer and size pairs; the second pair is used when
                // the region wraps past the end of the ring.
                buffer.Lock(offset, (uint)data.Length, out audioPtr1, out bytes1, out audioPtr2, out bytes2, DirectSoundBufferLockFlag.EntireBuffer);
                try
                {
                    if (audioPtr1 != IntPtr.Zero)
                    {
                        // The first part takes up to bytes1 bytes. Any rest goes to the second
                        // part, capped at bytes2, and nothing beyond the two parts is copied.
                        track1Size = Math.Min(bytes1, data.Length);
                        Marshal.Copy(data, 0, audioPtr1, track1Size);

                        if (audioPtr2 != IntPtr.Zero && track1Size < data.Length)
                        {
                            track2Size = Math.Min(bytes2, data.Length - track1Size);
                            Marshal.Copy(data, track1Size, audioPtr2, track2Size);
                        }
                    }
                }
                finally
                {
                    // Unlock runs in finally, so it is called even if a copy throws, and it
                    // receives the byte counts actually copied.
                    buffer.Unlock(audioPtr1, track1Size, audioPtr2, track2Size);
                }
            }
            catch (AccessViolationException excp)
            {
                // An access violation marks the player done so the worker loop ends, then
                // propagates wrapped.
                m_playerDone = true;
                throw new AccessViolationException("DirectSound AccessViolation error", excp);
            }
        }

        /// <summary>
        /// Запуск воспроизведения буфера
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void startPlayBuffer()
        {
            try
            {
                // Starting discards queued and partial data and resets the idle counter, so
                // playback begins from silence.
                lock (m_playerData)
                {
                    m_playerData.Clear();
                    m_bufferOffset = 0;
                }

                m_nodataCount = 0;

                // A lost buffer is restored and a warning logged before the position is reset.
                if (m_buffer.GetStatus() == DirectSoundBufferStatus.DSBSTATUS_BUFFERLOST)
                {
                    m_buffer.Restore();
                    AudioLogger.WriteLog(AudioLogSeverity.Warning, "Player '" + m_playerName + "' reset");
                }

                m_buffer.SetCurrentPosition(0);
                byte[] bufferData = new byte[m_playBufferSize];
                // The whole ring is written with silence, then looping playback starts at offset 0
                // with m_lastWritePosition at 0.
                writeBuffer(m_buffer, 0, bufferData);
                m_lastWritePosition = 0;
                m_buffer.Play(0, 0, DirectSoundPlayFlags.DSBPLAY_LOOPING);
            }
            catch (AccessViolationException excp)
            {
                m_playerDone = true;
                // Access violations end the worker. Any other start failure is swallowed, and the
                // next wait timeout retries through syncPlayBuffer.
                throw new AccessViolationException("DirectSound AccessViolation error", excp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Досылка семпла
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void shiftPlayBuffer()
        {
            try
            {
                byte[] data;
                lock (m_playerData)
                {
                    if (m_playerData.Count > 0)
                    {
                        data = m_playerData.Dequeue();
                        // A queued block resets the idle counter.
                        m_nodataCount = 0;
                    }
                    else
                    {
                        // With an empty queue a silent block is written. The counter grows only
                        // while a partial block waits in m_dataBuffer. After 3 such notifications
                        // in a row the partial bytes are abandoned by resetting m_bufferOffset, so
                        // a stalled tail is not held indefinitely.
                        data = new byte[m_blockSize];
                        if (m_bufferOffset > 0)
                            m_nodataCount++;
                        else
                            m_nodataCount = 0;

                        if (m_nodataCount >= 3)
                        {
                            m_bufferOffset = 0;
                            m_nodataCount = 0;
                        }
                    }
                }

                // The target is the block after the last one written, wrapping to 0 at the end of
                // the ring; with 11520-byte blocks that goes 0, 11520, 0.
                int positionWrite = m_lastWritePosition + m_blockSize;
                if (positionWrite >= m_playBufferSize)
                    positionWrite = 0;

                UInt32 playCursor, writeCursor;
                m_buffer.GetCurrentPosition(out playCursor, out writeCursor);
                // If DirectSound's write cursor lies inside the target block, the target moves one
                // block further, wrapping as above. For example, a write cursor of 12000 with
                // target 11520 moves the write to 0.
                if (writeCursor >= positionWrite && writeCursor < positionWrite + m_blockSize)
                {
                    positionWrite += m_blockSize;
                    if (positionWrite >= m_playBufferSize)
                        positionWrite = 0;
                }

                writeBuffer(m_buffer, positionWrite, data);
                // The chosen position becomes the base for the next notification, and IsDataPlayed
                // turns true.
                m_lastWritePosition = positionWrite;
                m_dataPlayed = true;
            }
            catch (AccessViolationException excp)
            {
                m_playerDone = true;
                throw new AccessViolationException("DirectSound AccessViolation error", excp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Синхронизация аудио буфера
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void syncPlayBuffer()
        {
            try
            {
                // A timeout triggers a full restart: stop, then startPlayBuffer, which also
                // discards queued and partial data.
                AudioLogger.WriteLog(AudioLogSeverity.Warning, "Player '" + m_playerName + "' restart");
                stopPlayBuffer();
                startPlayBuffer();
            }
            catch (AccessViolationException excp)
            {
                m_playerDone = true;
                throw new AccessViolationException("DirectSound AccessViolation error", excp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Остановка воспроизведения 
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void stopPlayBuffer()
        {
            // Only access violations are caught here. Other failures propagate: playerProcess then
            // logs them and ends the worker, while syncPlayBuffer swallows them and skips the
            // restart.
            try
            {
                m_buffer.Stop();
                m_buffer.SetCurrentPosition(0);
                m_lastWritePosition = 0;
            }
            catch (AccessViolationException excp)
            {
                m_playerDone = true;
                throw new AccessViolationException("DirectSound AccessViolation error", excp);
            }
        }

        /// <summary>
        /// Рабочий процесс
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void playerProcess()
        {
            try
            {
                bool workMode = false;

                while (m_playerDone == false)
                {
                    // ждем Event
                    if (workMode == false)
                    {
                        // While idle, the loop polls m_playerOpen every 10 ms. On open it clears
                        // stale data and starts the looping buffer.
                        if (m_playerOpen == false)
                            Thread.Sleep(10);
                        else
                        {
                            workMode = true;
                            lock (m_playerData)
                            {
                                m_playerData.Clear();
                                m_bufferOffset = 0;
                            }
                            m_dataPlayed = false;

                            startPlayBuffer();
                        }
                    }
                    else
                    {
                        // Waits up to two blocks' time, 120 ms with 60 ms blocks, so a timeout
                        // means no notification arrived for a whole ring cycle.
                        bool eventOk = m_playerDoneEvent.WaitOne(m_blockSizeMs * C_BLOCK_COUNT);

                        // Close is seen after each wake-up: the queue and partial block are
                        // emptied, the buffer is stopped and the loop returns to idle.
                        if (m_playerOpen == false)
                        {
                            workMode = false;
                            lock (m_playerData)
                            {
                                m_playerData.Clear();
                                m_bufferOffset = 0;
                            }
                            stopPlayBuffer();
                        }
                        else
                        {
                            if (eventOk == false)  // большой таймаут, что-то не то
                                syncPlayBuffer();
                            else
                                shiftPlayBuffer();
                        }
                    }
                }
            }
            catch (AccessViolationException excp)
            {
                // Access violations are logged apart from other errors; either way the worker
                // ends.
                AudioLogger.WriteLog(excp, "DirectSound AccessViolation error");
            }
            catch (Exception excp)
            {
                AudioLogger.WriteLog(excp, "Player '" + m_playerName + "' exit by error");
            }

            // Whatever ends the loop, Available becomes false afterwards.
            m_playerDone = true;
        }

        #endregion Public methods
    }
}
