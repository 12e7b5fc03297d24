/*
 * Runs native noise suppression over 16-bit mono PCM in 160-byte frames of 80 samples. The
 * suppressor state and a one-frame output buffer stay pinned for the object's lifetime. Filter
 * processes each whole frame into the output buffer and copies the result back over the same
 * frame. It works on the caller's array at 8000 Hz, and on a resampled copy at other rates, which
 * it converts back afterwards. Initialize and Reset reinitialize the native state, and Dispose
 * frees the pins and the converter that is created on first need.
 */
using System;
using GALVETIX.Audio.Filters;

namespace GALVETIX.Audio.Dspini
{
    /// <summary>Noice Canceller.</summary>
    public class AudioNoiceReductionDspini : IAudioFilter, IDisposable
    {
        /// <summary>Блокировка использования.</summary>
        private object m_syncRoot = new object();

        /// <summary>
        /// Initialize stores this value and Reset reuses it; DSPINI_NCSE_Init takes no level, so it
        /// does not change the processing.
        /// </summary>
        private short m_level = 50;
        

        /// <summary>Состояние шумоподавителя.</summary>
        private byte[] m_state;

        /// <summary>Состояние шумоподавителя (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_state_pin;

        /// <summary>Выходной вокодерный кадр, очищенный от шумов.</summary>
        private byte[] m_speech_out;

        /// <summary>Выходной вокодерный кадр, очищенный от шумов (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_speech_out_pin;

        /// <summary>Конвертер выборки.</summary>
        private AudioConverter m_resampler;

        /// <summary>Размер объекта состояния шумоподавителя в байтах.</summary>
        private const int DSPINI_NCSE_STATE_LEN = 14924;

        /// <summary>Размер вокодерного кадра в выборках.</summary>
        private const int DSPINI_NCSE_FRAME = 80;

        /// <summary>Размер вокодерного кадра в байтах.</summary>
        private const int DSPINI_NCSE_FRAME_LEN = 160;

        /// <summary>
        /// These entry points live in the ncse library, which DspiniManager loads. Process reads a
        /// frame at one address and writes its result at another.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ncse", EntryPoint = "DSPINI_NCSE_Init", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void DSPINI_NCSE_Init(System.IntPtr state);

        [System.Runtime.InteropServices.DllImport("ncse", EntryPoint = "DSPINI_NCSE_Process", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern Int16 DSPINI_NCSE_Process(System.IntPtr state, System.IntPtr speechframe_input, System.IntPtr speechframe_output);

        /// <summary>Инициализирует обертку DspiniManager.</summary>
        static AudioNoiceReductionDspini()
        {
            // Forces the DspiniManager static constructor to run, so ncse is loaded before the
            // first P/Invoke.
            DspiniManager.Initialize();
        }

        public AudioNoiceReductionDspini()
        {
            m_state = new byte[DSPINI_NCSE_STATE_LEN];
            m_state_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_state, System.Runtime.InteropServices.GCHandleType.Pinned);

            // This is a separate output frame: the native call writes here, and Filter copies the
            // result back into the sample buffer after each call.
            m_speech_out = new byte[DSPINI_NCSE_FRAME_LEN];
            m_speech_out_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_speech_out, System.Runtime.InteropServices.GCHandleType.Pinned);
        }

        /// <summary>Освобождает занятые ресурсы.</summary>
        public void Dispose()
        {
            // Frees both pins and releases the converter if one was created; the pinned buffers
            // must not reach native code afterwards.
            m_state_pin.Free();
            m_speech_out_pin.Free();
            if (m_resampler != null)
            {
                m_resampler.Dispose();
                m_resampler = null;
            }
        }

        /// <summary>Инициализирует состояние фильтра заданными параметрами и значениями по умолчанию.</summary>
        public void Initialize(short level)
        {
            m_level = level;
            // Reinitializes the same pinned state; until the first call, the state is the zeroed
            // array from the constructor.
            DSPINI_NCSE_Init(m_state_pin.AddrOfPinnedObject());
        }

        /// <summary>Сбрасывает состояние фильтра в defaults.</summary>
        public void Reset()
        {
            Initialize(m_level);
        }

        /// <summary>Производит фильтрацию выборки.</summary>
        /// <remarks>DATA должен содержать кратное число выборок вокодерного кадра!</remarks>
        public void Filter(int sampleRate, byte[] data)
        {
            var src = data;

            // At 8000 Hz, src is data itself, so the results land directly in the caller's array.
            if (sampleRate != 8000)
            {
                if (m_resampler == null)
                {
                    m_resampler = new AudioConverter();
                }
                src = m_resampler.Resample(sampleRate, 8000, 1, data);
            }

            // The sample buffer stays pinned only for the frame loop; the finally block frees the
            // pin even after an exception.
            System.Runtime.InteropServices.GCHandle pin = System.Runtime.InteropServices.GCHandle.Alloc(src, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                // The lock is held over the whole loop so that concurrent Filter calls cannot mix
                // frames in the shared state and output buffer. Any exception inside is caught by
                // the empty catch without logging, and the remaining frames stay unprocessed.
                lock (m_syncRoot)
                {
                    // Processes whole 160-byte frames only. A 500-byte buffer gets frames at
                    // offsets 0, 160 and 320, and its last 20 bytes keep their original values.
                    for (int idx = 0; idx + DSPINI_NCSE_FRAME_LEN <= src.Length; idx += DSPINI_NCSE_FRAME_LEN)
                    {
                        DSPINI_NCSE_Process(m_state_pin.AddrOfPinnedObject(), pin.AddrOfPinnedObject() + idx, m_speech_out_pin.AddrOfPinnedObject());
                        // Copies the cleaned frame back over the frame just read, at the same
                        // offset; the next frame's input is still untouched.
                        System.Buffer.BlockCopy(m_speech_out, 0, src, idx, DSPINI_NCSE_FRAME_LEN);
                    }
                }
            }
            catch { }
            finally
            {
                pin.Free();
            }

            if (sampleRate != 8000 && m_resampler != null)
            {
                // Converts the 8000 Hz result back to the caller's rate and overwrites data.Length
                // bytes of the caller's array.
                src = m_resampler.Resample(8000, sampleRate, 1, src);
                System.Buffer.BlockCopy(src, 0, data, 0, data.Length);
            }
        }
    }
}
