using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using GALVETIX.Audio.Utils;
using GALVETIX.Audio.Filters;

namespace GALVETIX.Audio.WaveIn
{
    /// <summary>
    /// Audio recorder on Wasapi technology
    /// </summary>
    public class WaveInWasapi : IWaveIn
    {
        //----------------------------------------------------------
        #region + Variables

        /// <summary>
        /// Продолжительность стандартного блока данных для буфера драйвера в секундах
        /// </summary>
        private const long REFTIMES_PER_SEC = 10000000;

        /// <summary>
        /// Продолжительность стандартного блока данных для буфера драйвера в миллисекундах
        /// </summary>
        private const long REFTIMES_PER_MILLISEC = 10000;

        /// <summary>
        /// Минимальная длина блока аудио данных
        /// </summary>
        private const int C_MIN_BLOCK_MS = 60;

        /// <summary>
        /// Количество каналов записываемого аудио потока
        /// </summary>
        private const int C_CHANNEL_COUNT = 1;

        /// <summary>
        /// Формат записи
        /// </summary>
        private WaveFormat m_format = null;

        /// <summary>
        /// Дескриптор объекта статуса
        /// </summary>
        private EventWaitHandle m_recordDoneEvent = null;

        /// <summary>
        /// Признак, что рекордер закончил работу
        /// </summary>
        private bool m_recorderDone = true;

        /// <summary>
        /// Признак, что рекордер открыт
        /// </summary>
        private bool m_recorderOpen = false;

        /// <summary>
        /// Наименование рекордера
        /// </summary>
        private string m_recorderName = string.Empty;

        /// <summary>
        /// Идентификатор рекордера
        /// </summary>
        private Guid m_recorderId = Guid.Empty;

        /// <summary>
        /// Аудио клиент рекордера
        /// </summary>
        private AudioClient m_audioClient = null;

        /// <summary>
        /// Задача обработки рекордера
        /// </summary>
        private Task m_workTask = null;

        /// <summary>
        /// Буфер записи
        /// </summary>
        private Queue<byte[]> m_recorderData = null;

        /// <summary>
        /// Фильтр отправляемых данных
        /// </summary>
        private IAudioFilter m_filter = null;

        #endregion

        //----------------------------------------------------------
        #region + Constructor/Destructor

        public WaveInWasapi()
        {
            // создаём объект дескриптора состояния записи
            m_recordDoneEvent = new AutoResetEvent(false);
            // создаём буфер записи
            m_recorderData = new Queue<byte[]>();
        }

        /// <summary>
        /// The finalizer and Dispose share disposeInternal, which logs and swallows its own
        /// exceptions, so neither path throws.
        /// </summary>
        ~WaveInWasapi()
        {
            disposeInternal();
        }

        public void Dispose()
        {
            // After an explicit Dispose the finalizer is not run. The fields nulled in
            // disposeInternal make a repeated call skip those steps.
            GC.SuppressFinalize(this);
            disposeInternal();
        }

        #endregion

        //----------------------------------------------------------
        #region + Public properties

        /// <summary>
        /// Это рекордер доступен
        /// </summary>
        public bool Available => !m_recorderDone;

        #endregion

        //----------------------------------------------------------
        #region + Public methods

        /// <summary>
        /// Инициализация рекордера.
        /// </summary>
        /// <param name="recorderName">Имя рекордера (может быть пустым - будет использован рекордер по умолчанию).</param>
        /// <exception cref="Exception">Рекордер не найден.</exception>
        [HandleProcessCorruptedStateExceptions]
        public void Init(string recorderName)
        {
            // Order of setup: resolve the endpoint, negotiate and check the format, initialize the
            // client, set the event, and only then clear m_recorderDone and start the worker. Any
            // exception leaves m_recorderDone true, so Available stays false.
            // AccessViolationException from native calls can only be caught here because of
            // HandleProcessCorruptedStateExceptions, and it is rethrown wrapped in a plain
            // Exception.
            try
            {
                // сбрасываем информацию о рекордере
                m_recorderName = string.Empty;
                m_recorderId = Guid.Empty;
                // Cleared first so that a failed lookup ends in the "Not found" exception below
                // instead of keeping an earlier client.
                m_audioClient = null;

                // если наименование рекордера указано
                if (!string.IsNullOrEmpty(recorderName))
                {
                    // ищем рекордер
                    AudioDeviceInfo recorderInfo = AudioDeviceInfo.FindRecorder(recorderName);
                    // если нужный рекордер нашли
                    if (recorderInfo != null)
                    {
                        // запомним информацию о рекордере
                        m_recorderName = recorderInfo.Name;
                        m_recorderId = recorderInfo.DeviceGuid;

                        // получаем аудио клиент: рекордер для данной карты
                        m_audioClient = AudioDeviceInfo.DevicesManager.GetDevice(recorderInfo.DeviceUid)?.AudioClient;
                    }
                }
                // даже если посылается пустая строка, нужно выбирать умолчательный рекордер
                else
                {
                    // ищем рекордер по умолчанию
                    AudioDeviceInfo recorderInfo = AudioDeviceInfo.FindRecorder(string.Empty);
                    // если нужный рекордер нашли
                    if (recorderInfo != null)
                    {
                        // запомним информацию о рекордере
                        m_recorderName = recorderInfo.Name;
                        m_recorderId = recorderInfo.DeviceGuid;

                        // получаем аудио клиент: рекордер для системного рекордера по умолчанию
                        m_audioClient = AudioDeviceInfo.DevicesManager.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)?.AudioClient;
                    }
                }

                // нашли рекордер ?
                if (m_audioClient == null)
                {
                    // A null or empty name takes the default branch. A whitespace-only name is
                    // looked up as given but is reported as "Default" in these messages.
                    throw new Exception("Recorder '" + (string.IsNullOrWhiteSpace(recorderName) ? "Default" : recorderName) + "': Not found");
                }

                // получаем формат записи
                m_format = m_audioClient.GetFormat(AudioConfig.RecordSampleRate, C_CHANNEL_COUNT);

                // проверяем, что формат записи определен
                if (m_format == null)
                    throw new Exception("Recorder '" + (string.IsNullOrWhiteSpace(recorderName) ? "Default" : recorderName) + "': Can't detect valid audio format (MixFormat " + m_audioClient.MixFormat.ToString() + ")");

                // проверяем, что поддерживается запись
                if ((m_format.BitsPerSample != 16) && (m_format.BitsPerSample != 32))
                {
                    // extractChannel converts only 16- and 32-bit samples, so any other size is
                    // rejected here.
                    throw new Exception($"Recorder '{(string.IsNullOrWhiteSpace(recorderName) ? "Default" : recorderName)}': Unsupported audio format ({m_format})");
                }

                // пишем информацию о поддерживаемой частоте сэмплов
                AudioLogger.WriteLog(AudioLogSeverity.Information, "Recorder '" + (string.IsNullOrWhiteSpace(recorderName) ? "Default" : recorderName) + "': Format " + m_format.ToString());

                // продолжительность стандартного блока данных для буфера
                long bufferDuration = REFTIMES_PER_MILLISEC * Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS);

                // bufferDuration is in 100-ns units, 10000 per millisecond, so 60 ms gives 600000.
                // The periodicity argument is 0, as shared mode requires.
                m_audioClient.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback,
                    bufferDuration, 0, m_format, Guid.Empty);

                // устанавливаем для рекордера дескриптор объекта статуса
                m_audioClient.SetEventHandle(m_recordDoneEvent);
                // информация о готовности рекордера
                m_recordDoneEvent.Reset();

                // признак готовности
                m_recorderDone = false;

                // создаем задачу обработки записи
                m_workTask = ThreadManager.StartTask("Recorder Wasapi " + (string.IsNullOrEmpty(m_recorderName) ? "(Default)" : m_recorderName), recorderProcess);
            }
            catch (AccessViolationException avex)
            {
                throw new Exception("Wasapi AccessViolation error", avex);
            }
        }

        /// <summary>
        /// Уничтожение/освобождение данных
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void disposeInternal()
        {
            try
            {
                // уведомляем, что рекордер остановлен
                m_recorderDone = true;
                // закрываем рекордер
                m_recorderOpen = false;

                // освобождаем объект состояния перекачки данных
                if (m_recordDoneEvent != null)
                {
                    // Waking the worker lets it see m_recorderDone and leave its loop instead of
                    // waiting out its timeout.
                    m_recordDoneEvent.Set();
                }

                // ждем завершение задачи рекордера
                if (m_workTask != null && !m_workTask.IsCompleted)
                {
                    // Bounded to 100 ms so disposal, including from the finalizer, blocks no
                    // longer than that.
                    m_workTask.Wait(100);
                }

                // освобождаем задачу рекордера
                m_workTask = null;

                // останавливаем и освобождаем аудио клиент рекордера
                if (m_audioClient != null)
                {
                    try
                    {
                        // A failing Stop is ignored so that Dispose in finally still releases the
                        // client.
                        m_audioClient.Stop();
                    }
                    catch { }
                    finally
                    {
                        m_audioClient.Dispose();
                        m_audioClient = null;
                    }
                }

                // освобождаем объект состояния перекачки данных
                if (m_recordDoneEvent != null)
                {
                    try
                    {
                        m_recordDoneEvent.Dispose();
                    }
                    catch { }
                    finally
                    {
                        m_recordDoneEvent = null;
                    }
                }
            }
            catch (AccessViolationException avex)
            {
                AudioLogger.WriteLog(avex, "Wasapi AccessViolation error");
            }
            catch (Exception ex)
            {
                AudioLogger.WriteLog(ex);
            }
        }

        /// <summary>
        /// Начать запись.
        /// </summary>
        public void Open()
        {
            if (m_recorderDone)
            {
                // m_recorderDone starts true and is cleared only by a successful Init, so Open
                // before Init, or after the worker has stopped, throws.
                throw new ObjectDisposedException(m_recorderName);
            }
            // Only sets the flag. The worker starts the client on its next pass, up to about 10 ms
            // later.
            m_recorderOpen = true;
        }

        /// <summary>
        /// Закончить запись.
        /// </summary>
        public void Close()
        {
            m_recorderOpen = false;
        }

        /// <summary>
        /// Частота дискретизации рекордера.
        /// </summary>
        public int SampleRate => m_format.SampleRate;

        /// <summary>
        /// Проверка наличия звуковых данных для чтения.
        /// </summary>
        /// <exception cref="ObjectDisposedException"></exception>
        public bool SamplesAvailable
        {
            get
            {
                // рекордер закрыт ?
                if (m_recorderDone)
                {
                    throw new ObjectDisposedException(m_recorderName);
                }

                // если запись не включена, звука нет
                if (!m_recorderOpen)
                {
                    return false;
                }

                // если в очереди есть данные
                lock (m_recorderData)
                {
                    // The disposed check throws first. A closed recorder reports false without
                    // touching the queue.
                    return m_recorderData.Count > 0;
                }
            }
        }

        /// <summary>
        /// Считать буфер записанного аудио.
        /// </summary>
        /// <returns>Буфер записанного аудио.</returns>
        /// <exception cref="ObjectDisposedException">Рекордер закрыт.</exception>
        public byte[] GetSamples()
        {
            // если устройство закрыт, выходим
            if (m_recorderDone)
            {
                throw new ObjectDisposedException(m_recorderName);
            }
            // если запись не включена
            if (!m_recorderOpen)
            {
                // Null is returned both when recording is off and when the queue is empty.
                return null;
            }
            // если данные есть, берём данные
            lock (m_recorderData)
            {
                // если данные есть, возращаем
                if (m_recorderData.Count > 0)
                {
                    var block = m_recorderData.Dequeue();

                    if (block != null)
                    {
                        if (m_filter != null)
                        {
                            // The filter runs on the caller's thread, in place on the dequeued
                            // 16-bit mono block, with the device rate taken from m_format.
                            m_filter.Filter(m_format.SampleRate, block);
                        }

                        return block;
                    }
                }
            }
            // либо пусто
            return null;
        }

        /// <summary>
        /// Текущий фильтр данных
        /// </summary>
        public IAudioFilter Filter
        {
            get => m_filter;
            set
            {
                m_filter = value;
            }
        }

        #endregion

        //----------------------------------------------------------
        #region + Private methods

        /// <summary>
        /// Обработка работы рекордера.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void recorderProcess()
        {
            // работа рекордера
            try
            {
                // получаем захвата данных
                AudioCaptureClient captureClient = m_audioClient.AudioCaptureClient;

                // получаем размер ожидания событий от клиента
                int waitTimeOut = Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS) + 40;
                
                // получим размер фрейма (канал на размер сэмпла)
                int frameSize = (m_format.BitsPerSample / 8) * m_format.Channels;

                // получаем объем блока в сэмплах
                int blockSamples = m_format.SampleRate * Math.Max(AudioConfig.FrameSizeMs, C_MIN_BLOCK_MS) / 1000;
                // блок записанных аудиоданных
                byte[] recordedData = null;
                // Each queued block covers max(FrameSizeMs, 60) ms of audio. At 16000 Hz, 16-bit
                // mono, blockSamples is 16000 * 60 / 1000 = 960 frames and frameSize is 2, so
                // recordedData holds 1920 bytes. A partly filled block carries over between events
                // through recordedPointer. waitTimeOut in that case is 60 + 40 = 100 ms.
                int recordedPointer = 0;
                // признак, что запись включена
                bool isRecording = false;
                // количество ожиданий события
                int waitCounter = 0;

                // создаем блок аудиоданных
                recordedData = new byte[frameSize * blockSamples];

                // цикл обработки рекордера
                while (!m_recorderDone)
                {
                    // если начали запись
                    if (isRecording)
                    {
                        // The same event is signalled by the audio engine when captured data is
                        // ready (EventCallback mode) and by disposeInternal to wake this thread.
                        // That is why m_recorderDone is checked right after every successful wait.
                        if (m_recordDoneEvent.WaitOne(waitTimeOut))
                        {
                            // сбрасываем кол-во таймаутов получения данных
                            waitCounter = 0;

                            if (m_recorderDone)
                            {
                                break;
                            }


                            // если запись выключена
                            if (!m_recorderOpen)
                            {
                                // выключаем запись
                                isRecording = false;
                                // очищаем ранее записанные данные
                                lock (m_recorderData)
                                {
                                    // Close only clears the flag. The queue purge, block reset and
                                    // Stop happen here, on the first engine signal after it, and
                                    // any unread blocks are discarded.
                                    m_recorderData.Clear();
                                }
                                // сбрасываем блок записанных данных
                                System.Array.Clear(recordedData, 0, recordedData.Length);
                                recordedPointer = 0;
                                // останавливаем рекордер
                                m_audioClient.Stop();
                                // Returning to the top with isRecording false leaves the client
                                // stopped. The loop then sleeps in 10 ms steps until Open sets the
                                // flag again, which leads to Reset and Start.
                                continue;
                            }


                            // получаем размер следующего пакета данных для записи
                            int packetSize = captureClient.GetNextPacketSize();

                            // если есть данные для записи - пишем
                            while (packetSize > 0)
                            {
                                // определяем указатель на блок записываемых данных, получаем размер блока
                                AudioClientBufferFlags buffFlag;
                                int nFramesRead;
                                // GetBuffer reports frames, not bytes. Each GetBuffer is paired
                                // with a ReleaseBuffer of the same nFramesRead below. The outer
                                // loop keeps draining until GetNextPacketSize reports 0, so one
                                // signal can yield several packets.
                                IntPtr buff = captureClient.GetBuffer(out nFramesRead, out buffFlag);

                                // размер считанных данных в байтах (сэмплах)
                                int bytesRead = frameSize * nFramesRead;

                                // указатель на данные в блоке записи
                                int bufferPointer = 0;

                                // пока не скопированы все полученные данные
                                while (bufferPointer < bytesRead)
                                {
                                    // определяем размер записываемых данных
                                    int blockSizeToCopy = Math.Min(recordedData.Length - recordedPointer, bytesRead - bufferPointer);

                                    // если данные не помечены, как пустые, копируем данные в общий блок
                                    if ((buffFlag & AudioClientBufferFlags.Silent) != AudioClientBufferFlags.Silent)
                                    {
                                        // Packets flagged Silent are not copied, but both pointers
                                        // still advance. That span stays zero because recordedData
                                        // is cleared after every emitted block and on every start
                                        // and stop.
                                        System.Runtime.InteropServices.Marshal.Copy(buff + bufferPointer, recordedData, recordedPointer, blockSizeToCopy);
                                    }

                                    // смещаем указатели
                                    bufferPointer += blockSizeToCopy;
                                    recordedPointer += blockSizeToCopy;

                                    // если блок полностью заполнен
                                    if (recordedPointer >= recordedData.Length)
                                    {
                                        // выделяем нужный формат данных
                                        byte[] dataOut = extractChannel(m_format, recordedData);

                                        // добавляем блок в очередь на извлечение
                                        lock (m_recorderData)
                                        {
                                            // extractChannel returns a new array, so recordedData
                                            // can be cleared and refilled at once while the queued
                                            // block belongs to the consumer.
                                            m_recorderData.Enqueue(dataOut);
                                        }

                                        // очищаем буфер

                                        System.Array.Clear(recordedData, 0, recordedData.Length);
                                        recordedPointer = 0;
                                    }
                                }

                                // освобождаем следующий промежуток данных
                                captureClient.ReleaseBuffer(nFramesRead);

                                // готовим следующий блок для чтения
                                packetSize = captureClient.GetNextPacketSize();
                            }
                            
                        }
                        else
                        {
                            if (m_recorderDone)
                            {
                                break;
                            }

                            // Three consecutive timeouts with no engine signal end the worker.
                            // With a 100 ms wait that is about 300 ms. The loop then exits,
                            // Available turns false, and Open, SamplesAvailable and GetSamples
                            // throw ObjectDisposedException. Any successful wait resets the count.
                            waitCounter++;
                            if (waitCounter >= 3)
                            {
                                m_recorderDone = true;
                            }
                        }
                    }
                    // если можно запустить запись
                    else if (m_recorderOpen)
                    {
                        // запускаем запись
                        isRecording = true;
                        // сбрасываем кол-во таймаутов получения данных
                        waitCounter = 0;
                        // очищаем буфер
                        lock (m_recorderData)
                        {
                            // A fresh start drops blocks and partial data left from an earlier
                            // session, so the reader never sees audio captured before this Open.
                            // Reset is issued while the stream is still stopped, before Start.
                            m_recorderData.Clear();
                        }
                        // очищаем блок записи
                        System.Array.Clear(recordedData, 0, recordedData.Length);
                        recordedPointer = 0;
                        // сбрасываем параметры рекордера
                        m_audioClient.Reset();
                        // запускаем рекордер
                        m_audioClient.Start();
                    }
                    // если запись выключена, спим, ожидая готовности
                    else
                    {
                        // спим
                        Thread.Sleep(10);
                    }
                }
            }
            catch (AccessViolationException avex)
            {
                AudioLogger.WriteLog(avex, "Wasapi AccessViolation error");
            }
            catch (Exception ex)
            {
                // Whether the loop ends normally or by error, m_recorderDone is set afterwards, so
                // Available reports false.
                AudioLogger.WriteLog(ex, "Recorder '" + this.m_recorderName + "' exit by error");
            }

            // уведомляем, что рекордер остановлен
            this.m_recorderDone = true;
        }

        /// <summary>
        /// Метод обработки записанного аудио блока с целью удаления второго
        /// канала из записанного аудио потока в случае, когда запись ведется одновременно
        /// с двух микрофонов аудио карты K10.
        /// </summary>
        /// <param name="format">Формат записанного аудио.</param>
        /// <param name="dataIn">Полученный аудио блок.</param>
        /// <returns>Обработанный аудио блок.</returns>
        private byte[] extractChannel(WaveFormat format, byte[] dataIn)
        {
            // For 16-bit frames only the first two bytes of each frame, the first channel, are
            // kept. For 32-bit frames the first channel's float is scaled by 32767 to 16-bit PCM:
            // 0.5f becomes 16383. The output always has 2 bytes per frame. For example, 960 frames
            // of 32-bit stereo (7680 bytes) give 1920 bytes.
            int frameSize = (format.BitsPerSample / 8) * format.Channels;
            // Bytes short of a whole frame are dropped by the integer division. recordedData is
            // always a whole number of frames, so nothing is lost here.
            int framesCount = dataIn.Length / frameSize;

            // create a new array of 16 bit values
            byte[] dataOut = new byte[framesCount * 2];

            // loop through the sample buffer and extract the 16 bit PCM data from the 32 bit IEEE float
            for (int idxSrc = 0, idx = 0; idxSrc < framesCount; idxSrc++)
            {
                switch (format.BitsPerSample)
                {
                    case 16:
                        dataOut[idx] = dataIn[idxSrc * frameSize];
                        dataOut[idx + 1] = dataIn[idxSrc * frameSize + 1];
                        break;
                    case 32:
                        Int16 tmp16 = (Int16)(BitConverter.ToSingle(dataIn, idxSrc * frameSize) * 32767f);
                        // Low byte first, the same little-endian layout the 16-bit branch copies
                        // unchanged.
                        dataOut[idx] = (byte)((tmp16) & 0xFF);
                        dataOut[idx + 1] = (byte)((tmp16 >> 8) & 0xFF);
                        break;
                }

                idx += 2;
            }

            return dataOut;
        }

        #endregion
    }
}
