using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Speech.AudioFormat;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using GALVETIX.Audio.Utils;

namespace GALVETIX.Audio.WaveOut
{
	/// <summary>
	/// Audio player on Wasapi technology
	/// </summary>
	class WaveOutWasapi : IWaveOut
	{
		//----------------------------------------------------------
		#region + Variables

		/// <summary>
		/// Минимальная длина блока аудио данных
		/// </summary>
		private const int C_MIN_BLOCK_MS = 60;

		/// <summary>
		/// Конвертер аудио данных (для апсемплинга)
		/// </summary>
		private AudioConverter m_resampler = null;

		/// <summary>
		/// Формат воспроизведения
		/// </summary>
		private WaveFormat m_format = null;

		/// <summary>
		/// Дескриптор объекта статуса (используется при закрытии плеера)
		/// </summary>
		private AutoResetEvent m_playerDoneEvent = null;

		/// <summary>
		/// Признак, что плеер закончил работу
		/// </summary>
		private bool m_playerDone = true;

		/// <summary>
		/// Признак, что плеер открыт
		/// </summary>
		private bool m_playerOpen = false;

		/// <summary>
		/// Наименование плеера
		/// </summary>
		private string m_playerName = string.Empty;

		/// <summary>
		/// Идентификатор плеера
		/// </summary>
		private Guid m_playerId = Guid.Empty;

		/// <summary>
		/// Аудио клиент плеера
		/// </summary>
		private AudioClient m_audioClient = null;

		/// <summary>
		/// Задача обработки плеера
		/// </summary>
		private Task m_workTask = null;

		/// <summary>
		/// Буфер воспроизведения
		/// </summary>
		private Queue<byte[]> m_playerData = null;

		/// <summary>
		/// Аудио данные проиграны
		/// </summary>
		private bool m_dataPlayed = false;

		#endregion

		//----------------------------------------------------------
		#region + Constructor/Destructor

		public WaveOutWasapi()
		{
			// создаём ресемлер
			m_resampler = new AudioConverter();

			// создаём объект дескриптора состояния воспроизведения
			m_playerDoneEvent = new AutoResetEvent(false);

			// создаём буфер воспроизведения
			m_playerData = new Queue<byte[]>(10);
		}

		/// <summary>
		/// The finalizer and Dispose share disposeInternal, which logs and swallows its own
		/// exceptions, so neither path throws.
		/// </summary>
		~WaveOutWasapi()
		{
			disposeInternal();
		}

		public void Dispose()
		{
			// After an explicit Dispose the finalizer is not run. Fields nulled in disposeInternal
			// make a repeated call skip those steps.
			GC.SuppressFinalize(this);

			disposeInternal();
		}

		/// <summary>
		/// Уничтожение/освобождение данных
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private void disposeInternal()
		{
			try
			{
				// уведомляем, что плеер завершает работу
				m_playerDone = true;

				// плеер закрыт
				m_playerOpen = false;

				// освобождаем объект состояния перекачки данных
				if (m_playerDoneEvent != null)
				{
					// Wakes the worker from its 2 ms wait so it sees m_playerDone and exits.
					m_playerDoneEvent.Set();
				}

				// ждем завершение задачи плеера
				if (m_workTask != null && !m_workTask.IsCompleted)
				{
					// Bounded to 100 ms so disposal, including from the finalizer, blocks no
					// longer than that.
					m_workTask.Wait(100);
				}

				// освобождаем задачу плеера
				m_workTask = null;

				// останавливаем и освобождаем аудио клиент плеера
				if (m_audioClient != null)
				{
					try
					{
						// A failing Stop is ignored so that Dispose in finally still releases the
						// client.
						m_audioClient.Stop();
					}
					catch
					{
					}
					finally
					{
						m_audioClient.Dispose();
						m_audioClient = null;
					}
				}

				// освобождаем объект состояния перекачки данных
				if (m_playerDoneEvent != null)
				{
					try
					{
						m_playerDoneEvent.Dispose();
					}
					catch
					{
					}
					finally
					{
						m_playerDoneEvent = null;
					}
				}

				// освобождаем ресемплер
				if (m_resampler != null)
				{
					try
					{
						m_resampler.Dispose();
					}
					catch
					{
					}
					finally
					{
						m_resampler = null;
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

		#endregion

		//----------------------------------------------------------
		#region + Public properties

		/// <summary>
		/// This player is available
		/// </summary>
		public bool Available => !m_playerDone;

		#endregion

		//----------------------------------------------------------
		#region + Public methods

		/// <summary>
		/// Player initialize.
		/// </summary>
		/// <param name="playerName">Player name. Can be empty (will be set default player).</param>
		/// <exception cref="Exception">Not found player</exception>
		[HandleProcessCorruptedStateExceptions]
		public void Init(string playerName)
		{
			// Same setup order as the recorder: m_playerDone is cleared and the worker started
			// only after the client is initialized, so a failed Init leaves Available false.
			try
			{
				// сбрасываем информацию о плеере
				m_playerName = string.Empty;
				m_playerId = Guid.Empty;
				m_audioClient = null;

				// если наименование плеера указано
				if (!string.IsNullOrEmpty(playerName))
				{
					// ищем плеер
					AudioDeviceInfo playerInfo = AudioDeviceInfo.FindPlayer(playerName);
					// если нужный плеер нашли
					if (playerInfo != null)
					{
						// запомним информацию о плеере
						m_playerName = playerInfo.Name;
						m_playerId = playerInfo.DeviceGuid;

						// получаем аудио клиент: плеер для данной карты
						m_audioClient = AudioDeviceInfo.DevicesManager.GetDevice(playerInfo.DeviceUid)?.AudioClient;
					}
				}
				// даже если посылается пустая строка, нужно выбирать умолчательный плеер
				else
				{
					// ищем плеер по умолчанию
					AudioDeviceInfo playerInfo = AudioDeviceInfo.FindPlayer(string.Empty);
					// если нужный плеер нашли
					if (playerInfo != null)
					{
						// запомним информацию о плеере
						m_playerName = playerInfo.Name;
						m_playerId = playerInfo.DeviceGuid;

						// получаем аудио клиент: плеер для системного плеера по умолчанию
						m_audioClient = AudioDeviceInfo.DevicesManager.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)?.AudioClient;
					}
				}

				// нашли плеер ?
				if (m_audioClient == null)
				{
					throw new Exception("Player '" + (string.IsNullOrWhiteSpace(playerName) ? "Default" : playerName) + "': Not found");
				}

                // получаем формат воспроизведения
                m_format = m_audioClient.GetFormat(AudioConfig.PlaybackSampleRate, 2);

                // проверяем, что формат воспроизведения определен
                if (m_format == null)
					throw new Exception("Player '" + (string.IsNullOrWhiteSpace(playerName) ? "Default" : playerName) + "': Can't detect valid audio format (MixFormat " + m_audioClient.MixFormat.ToString() + ")");

				// проверяем, что поддерживается воспроизведение (долженна быть 16 бит PCM или 32 бита float)
				if (((m_format.BitsPerSample != 16) && (m_format.BitsPerSample != 32)) || ((m_format.Channels != 1) && (m_format.Channels != 2)))
				{
					// Only 16- or 32-bit samples with one or two channels pass. PlaySamples
					// converts and downmixes for exactly these cases, and a one-channel device is
					// accepted although two channels are requested.
					throw new Exception("Player '" + (string.IsNullOrWhiteSpace(playerName) ? "Default" : playerName) + "': Unsupported audio format (" + m_format.ToString() + ")");
				}

				// пишем информацию о поддерживаемой частоте сэмплов
				AudioLogger.WriteLog(AudioLogSeverity.Information, "Player '" + (string.IsNullOrWhiteSpace(playerName) ? "Default" : playerName) + "': Format " + m_format.ToString());

				// инициализируем плеер
				m_audioClient.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, 0, 0, m_format, Guid.Empty);

				// устанавливаем для плеера дескриптор объекта статуса
				m_audioClient.SetEventHandle(m_playerDoneEvent);
				// информация о готовности плеера
				m_playerDoneEvent.Reset();

				// признак готовности
				m_playerDone = false;

				// создаем задачу обработки плеера
				m_workTask = ThreadManager.StartTask("Player Wasapi " + (string.IsNullOrEmpty(m_playerName) ? "(Default)" : m_playerName), playerProcess);
			}
			catch (AccessViolationException avex)
			{
				// Unlike the recorder, the native access violation is rethrown as
				// AccessViolationException.
				throw new AccessViolationException("Wasapi AccessViolation error", avex);
			}
		}

		/// <summary>
		/// Начать воспроизведение.
		/// </summary>
		public void Open()
		{
			// откатываем признак, что звуковые данные проиграны
			m_dataPlayed = false;
			// очищаем ранее записанные данные
			lock (m_playerData)
			{
				// Packets queued while closed are discarded, so playback starts only from data
				// sent after this call.
				m_playerData.Clear();
			}
			// разрешаем воспроизведение
			m_playerOpen = true;
		}

		/// <summary>
		/// Закончить воспроизведение.
		/// </summary>
		public void Close()
		{
			// запрещаем воспроизведение
			m_playerOpen = false;
		}

		/// <summary>
		/// Звуковые данные проиграны
		/// </summary>
		public bool IsDataPlayed => m_dataPlayed;

		/// <summary>
		/// Частота дискретизации текущего устройства воспроизведения.
		/// </summary>
		public int SampleRate => m_format.SampleRate;

		/// <summary>
		/// Воспроизведение буфера.
		/// </summary>
		/// <param name="data">Аудиоданные.</param>
		public void PlaySamples(int sampleRate, byte[] data)
		{
			// проверяем исходные данные
			if (data == null || data.Length == 0)
			{
				// Null or empty data, and calls while the player is closed, are ignored and
				// nothing is queued.
				return;
			}

			// плеер открыт?
			if (!m_playerOpen)
			{
				return;
			}

			// если в плеер посылаются данные формата PCM 16 бит, конвертируем их в формат float
			if (m_format.BitsPerSample != 16)
			{
				// Incoming data is 16-bit PCM, two bytes per sample. For a 32-bit device each
				// sample becomes a float scaled by 1/32767, so 16384 becomes about 0.5, and the
				// buffer doubles in size. Init lets only 16 or 32 bits through.
				int samples = data.Length / 2;
				byte[] dataOut = new byte[(m_format.BitsPerSample / 8) * (samples)];

                for (int i = 0; i < samples; i++)
				{
					if (m_format.BitsPerSample == 32)
					{
						Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToInt16(data, i * 2) / 32767f), 0, dataOut, i * 4, 4);
					}
				}

				data = dataOut;
			}

			// если нужен ресемплинг
			if (sampleRate != m_format.SampleRate)
			{
				// выполняем ресемплинг данных
				data = m_resampler.Resample(sampleRate, m_format.SampleRate, 2, data);
				// Data is treated as two interleaved channels here and in the mono split below, so
				// PlaySamples expects stereo input. A null or empty resample result drops the
				// whole packet after logging.
				if ((data == null) || (data.Length == 0))
				{
					AudioLogger.WriteLog(AudioLogSeverity.Error, "Player '" + m_playerName + "' resample error");
					return;
				}
			}

			// если плеер работает в моно канале, тогда нужно смешать 2 канала в общий
			if (m_format.Channels == 1)
			{
				// выделяем каналы
				byte[] ch1 = AudioMixer.ExtractChannel(data, 2, 0);
				// For a mono device: if both channels carry non-zero bytes and differ, they are
				// mixed. If they are identical, one copy is kept. If only the first carries data,
				// it is used. Otherwise the second is used, which also covers both being silent.
				byte[] ch2 = AudioMixer.ExtractChannel(data, 2, 1);
				// проверяем, что смешиваемые каналы отличаются
				if ((Array.Exists(ch1, b => b != 0)) && (Array.Exists(ch2, b => b != 0)))
				{
					bool isDifferent = false;
                    for (int i = 0; i < ch1.Length; i++)
					{
						if (ch1[i] != ch2[i])
						{
							isDifferent = true;
							break;
						}
					}

					if (isDifferent)
					{
						data = AudioMixer.MixAudio(ch1.Length, ch1, ch2);
					}
					else
					{
						data = ch1;
					}
				}
				else if (Array.Exists(ch1, b => b != 0))
				{
					data = ch1;
				}
				else
				{
					data = ch2;
				}
			}

			// для предотвращения возможного затора данных,
			// очищаем данные, если их становится более 10 блоков
			lock (m_playerData)
			{
				// ограничиваем количество блоков 10
				if (m_playerData.Count >= 10)
				{
					// When 10 or more blocks are waiting, the whole backlog is dropped before the
					// new one is queued. This bounds latency to about 10 packets at the cost of an
					// audible gap.
					m_playerData.Clear();
				}

				// добавляем очередной пакет в очередь
				m_playerData.Enqueue(data);
			}
		}

		#endregion

		//----------------------------------------------------------
		#region + Private methods

		/// <summary>
		/// Обработка работы плеера.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private void playerProcess()
		{
			// работа плеера
            try
            {

                // получаем рендер данных
                AudioRenderClient renderClient = m_audioClient.AudioRenderClient;

                // получаем размер буфера
                int bufferFrameCount = m_audioClient.BufferSize;

                // получим размер фрейма (канал на размер сэмпла)
                int frameSize = (m_format.BitsPerSample / 8) * m_format.Channels;

                // получаем объем блока в сэмплах = 10 мс
                // минимальная величина блока
                int blockSamples = Math.Min((m_format.SampleRate + 50) / 100, bufferFrameCount);
                // размер блока в байтах
                int blockSize = frameSize * blockSamples;
                // вычисляем длину блока в миллисекундах
                int blockInterval = (int)(blockSamples * 1000L / m_format.SampleRate);
                // Worked example at 48000 Hz: blockSamples is (48000 + 50) / 100 = 480 frames,
                // about 10 ms rounded to the nearest frame and capped by the device buffer. With
                // 32-bit stereo, frameSize is 8 and blockSize is 3840 bytes. blockInterval is 480
                // * 1000 / 48000 = 10 ms, then rounded to the nearest multiple of 10.
                blockInterval = (blockInterval + 5) / 10 * 10;
                // интервал обработки данных
                int processInterval = 2;
                // интервал сброса плеера
                int playerResetInterval = (blockInterval / processInterval) * 10;

                // For a 10 ms block, playerResetInterval is (10 / 2) * 10 = 50. That means 50
                // consecutive 2 ms wait timeouts, roughly 100 ms without an engine signal, end the
                // worker and mark the player done. Any signal resets the count.
                int playerPlaybackCounter = 0;

                // готовый блок аудиоданных
                byte[] audioBlock = null;
                // указатель на данные в блоке
                int audioBlockPointer = 0;
                // блок аудиоданных для воспроизведения
                byte[] blockPcmData = null;

                // блок воспроизводимых аудиоданных
                byte[] playData = new byte[blockSize];

                // указатель на данные в блоке
                int dataSizeToPlay = 0;

                // bufferTimeMs is a prebuffer delay. While it is above zero and data is queued,
                // each fill pass subtracts blockInterval instead of dequeuing. With JitterMs 40
                // and a 10 ms interval, four passes submit silence and the first packet is taken
                // on the fifth. An empty queue rearms it to JitterMs, so every underrun prebuffers
                // again.
                int bufferTimeMs = AudioConfig.JitterMs;

                // признак, включения воспроизведения
                bool isPlayingStart = false;

                // цикл обработки плеера
                while (!m_playerDone)
                {
                    // если начали воспроизведение
                    if (isPlayingStart)
                    {
                        // ждем события о завершении воспроизведения буфера
                        bool eventTimeout = !m_playerDoneEvent.WaitOne(processInterval);

                        // плеер закрыт?
                        if (m_playerDone)
                        {
                            // The event serves both as the engine's buffer signal and as the
                            // disposal wake-up, so the done flag is checked before anything else.
                            break;
                        }

                        // аудио буфер ещё играет
                        if (eventTimeout)
                        {
                            playerPlaybackCounter++;

                            if (playerPlaybackCounter >= playerResetInterval)
                            {
                                // останавливаем плеер
                                m_playerDone = true;
                                break;
                            }
                            continue;
                        }
                        else
                        {
                            // обнуляем счётчик событий о завершении воспроизведения буфера
                            playerPlaybackCounter = 0;
                        }

                        // если плеер не открыт
                        if (!m_playerOpen)
                        {
                            // выключаем признак включения воспроизведения
                            isPlayingStart = false;

                            // очищаем ранее записанные данные
                            lock (m_playerData)
                            {
                                m_playerData.Clear();
                            }
                            // сбрасываем рабочие данные плеера
                            audioBlock = null;
                            audioBlockPointer = 0;
                            blockPcmData = null;
                            // останавливаем плеер, для возможного пересоздания при следующем воспроизведении
                            m_audioClient.Stop();
                            // Close only clears the flag. The queue purge, state reset and Stop
                            // happen here on the next engine signal, and the loop then sleeps
                            // until Open.
                            continue;
                        }

                        // количество подготавливаемых фреймов для проигрывания
                        // если блок данных пустой, с этим значением будет проигран пустой массив
                        int nFramesToPlay = (blockPcmData == null) ? playData.Length / frameSize : dataSizeToPlay / frameSize;

                        // если размер требуемого буфера меньше чем размер выделенного буфера памяти (bufferFrameCount)
                        if ((bufferFrameCount - m_audioClient.CurrentPadding) >= nFramesToPlay)
                        {
                            // получаем выделенный буфер
                            var buffer = renderClient.GetBuffer(nFramesToPlay);

                            // тип буфера - по умолчанию - не определен
                            var bufferFlags = AudioClientBufferFlags.None;

                            // заполняем буфер для воспроизведения
                            if (blockPcmData == null)
                            {
                                // тип буфера - пустой
                                bufferFlags = AudioClientBufferFlags.Silent;

                                // так как данных нет, будет проигрываться пустой массив
                                System.Runtime.InteropServices.Marshal.Copy(playData, 0, buffer, playData.Length);
                            }
                            else
                            {
                                // копируем данные в буфер воспроизведения
                                System.Runtime.InteropServices.Marshal.Copy(blockPcmData, 0, buffer, dataSizeToPlay);
                            }

                            // проигрываем содержимое буфера
                            renderClient.ReleaseBuffer(nFramesToPlay, bufferFlags);

                            // указатель на заполняемую часть блока для проигрывания
                            int playPointer = 0;

                            // сбрасываем размер блока аудиоданных для воспроизведения
                            dataSizeToPlay = 0;

                            // признак необходимости заполнятиь следующий блок
                            while (playPointer < blockSize)
                            {
                                // блок для копирования аудиоданных не заполнен
                                if (audioBlock == null)
                                {
                                    // берём данные из очереди воспроизведения и проверяем объём
                                    lock (m_playerData)
                                    {
                                        // The queue is read under the same lock PlaySamples uses
                                        // to enqueue and to drop the backlog from the caller's
                                        // thread.
                                        if (m_playerData.Count > 0)
                                        {
                                            // ожидание
                                            if (bufferTimeMs > 0)
                                            {
                                                bufferTimeMs -= blockInterval;
                                                if (bufferTimeMs < 0)
                                                {
                                                    bufferTimeMs = 0;
                                                }
                                            }
                                            else
                                            {
                                                audioBlock = m_playerData.Dequeue();
                                                audioBlockPointer = 0;
                                            }
                                        }
                                        else
                                        {
                                            bufferTimeMs = AudioConfig.JitterMs;
                                        }
                                    }
                                }

                                // если данных в буфере воспроизведения нет, выходим
                                if (audioBlock == null)
                                {
                                    // если это первое наполнение буфера, сбрасываем блок для воспроизведения
                                    if (playPointer == 0)
                                    {
                                        // сбрасываем определение пустого буфера для воспроизведения
                                        blockPcmData = null;
                                        // With nothing taken, blockPcmData becomes null. The next
                                        // pass then submits a full block of zeros, playData.Length
                                        // / frameSize frames, flagged Silent.
                                        break;
                                    }
                                    else if (blockPcmData != null)
                                    {
                                        // обнуляем остаток данных в массиве
                                        Array.Clear(blockPcmData, playPointer, blockSize - playPointer);
                                    }
                                    // A partly filled block is zeroed from playPointer to
                                    // blockSize and submitted with only the dataSizeToPlay bytes
                                    // actually copied.
                                    break;
                                }

                                // выделяем блок, если ещё не был выделен
                                if (blockPcmData == null)
                                {
                                    // Blocks are prepared after the previous one was released, so
                                    // the device always receives data one prepared block behind
                                    // the queue. A pass skipped for lack of free frames keeps this
                                    // block for the next signal. The extra 10 frames hold the
                                    // short tail appended below; with 8-byte frames that is 80
                                    // bytes of slack.
                                    blockPcmData = new byte[blockSize + (frameSize * 10)];
                                }

                                // определяем размер данных, которые можно скопировать из блока аудиоданных
                                int blockSizeToCopy = Math.Min(blockSize - playPointer, audioBlock.Length - audioBlockPointer);

                                // копируем данные из блока в буфер воспроизведения
                                Buffer.BlockCopy(audioBlock, audioBlockPointer, blockPcmData, playPointer, blockSizeToCopy);

                                // корректируем указатели и размер данных для воспроизведения
                                audioBlockPointer += blockSizeToCopy;
                                playPointer += blockSizeToCopy;
                                dataSizeToPlay += blockSizeToCopy;

                                // если блок для воспроизведения пройден, но есть остаток данных, добавляем его в этот блок
                                // Если остаток входит в границы блока, добавляем его в текущий блок так как разницы в затратах на обработку нет
                                if ((audioBlock.Length > audioBlockPointer) && (audioBlock.Length - audioBlockPointer <= (frameSize * 10)))
                                {
                                    // A remainder of at most 10 frames is appended to this block
                                    // instead of opening the next one with it, so playPointer may
                                    // end up to 10 frames beyond blockSize.
                                    blockSizeToCopy = audioBlock.Length - audioBlockPointer;
                                    Buffer.BlockCopy(audioBlock, audioBlockPointer, blockPcmData, playPointer, blockSizeToCopy);

                                    // корректируем указатели и размер данных для воспроизведения
                                    audioBlockPointer += blockSizeToCopy;
                                    playPointer += blockSizeToCopy;
                                    dataSizeToPlay += blockSizeToCopy;
                                }

                                // если блок аудиоданных полностью использован, сбрасываем
                                if (audioBlockPointer >= audioBlock.Length)
                                {
                                    audioBlock = null;
                                    audioBlockPointer = 0;
                                    if ((blockSize > playPointer) && ((blockSize - playPointer) <= (frameSize * 10)))
                                    {
                                        // When the packet ran out within 10 frames of a full
                                        // block, the block is closed short rather than waiting for
                                        // more data. dataSizeToPlay still counts only the copied
                                        // bytes, so a slightly shorter buffer is submitted.
                                        playPointer = blockSize;
                                    }
                                }
                            }
                        }
                    }
                    // если можно включить воспроизведение
                    else if (m_playerOpen)
                    {
                        // запускаем плеер
                        isPlayingStart = true;

                        // очищаем ранее записанные данные
                        lock (m_playerData)
                        {
                            // A restart drops leftovers from the previous session and rearms the
                            // jitter delay. Reset is issued while the stream is stopped, before
                            // Start.
                            m_playerData.Clear();
                        }
                        // сбрасываем рабочие данные плеера
                        audioBlock = null;
                        audioBlockPointer = 0;
                        blockPcmData = null;
                        // сбрасываем минимальное время заполнения до того как включится воспроизведение
                        bufferTimeMs = AudioConfig.JitterMs;
                        // сбрасываем параметры плеера
                        m_audioClient.Reset();
                        // запускаем плеер заново
                        m_audioClient.Start();
                    }
                    // если воспроизведение выключено, спим до готовности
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
                // Whether the loop ends normally or by error, m_playerDone is set afterwards, so
                // Available reports false.
                AudioLogger.WriteLog(ex, "Player '" + this.m_playerName + "' exit by error");
            }

            // уведомляем, что плеер закрыт
            m_playerDone = true;
        }

        #endregion
    }
}
