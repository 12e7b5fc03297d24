/*
 * Applies automatic gain control to 16-bit mono PCM through a native routine whose state lives in
 * a small pinned byte array. Initialize turns a level into one of the native gain modes and
 * initializes that state, and Reset repeats this with the last level. Filter runs the routine over
 * each 320-byte frame, changing the samples in place. Input at any rate other than 8000 Hz is
 * first resampled to 8000 Hz and then resampled back, using an AudioConverter that is created on
 * first need. Dispose releases the converter together with the pinned state.
 */
using System;
using GALVETIX.Audio.Filters;

namespace GALVETIX.Audio.Dspini
{
    /// <summary>Auto Gain Control</summary>
    internal class AudioAutoGainControlDspini : IAudioFilter, IDisposable
    {
        /// <summary>
        /// Filter holds this lock while it walks the frames, so two concurrent Filter calls cannot
        /// feed frames into the shared native state in an interleaved order.
        /// </summary>
        private object m_syncRoot = new object();
        
        /// <summary>
        /// Holds the last level passed to Initialize so Reset can reuse it; Reset uses 50 if
        /// Initialize was never called.
        /// </summary>
        private short m_level = 50;

        /// <summary>Состояние фильтра.</summary>
        private byte[] m_state;

        /// <summary>Состояние фильтра (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_state_pin;

        /// <summary>Конвертер выборки.</summary>
        private AudioConverter m_resampler;

        /// <summary>Размер объекта состояния фильтра в байтах.</summary>
        private const int DSPINI_AGC_STATE_LEN = 8;

        /// <summary>Размер вокодерного кадра в выборках.</summary>
        private const int DSPINI_AGC_FRAME = 160;

        /// <summary>Размер вокодерного кадра в байтах.</summary>
        private const int DSPINI_AGC_FRAME_LEN = 320;

        private const short DSPINI_AGC_DISABLE = 0;
        private const short DSPINI_AGC_SCALE_06 = 1;
        private const short DSPINI_AGC_SCALE_12 = 2;
        private const short DSPINI_AGC_SCALE_18 = 3;
        private const short DSPINI_AGC_SCALE_24 = 4;
        private const short DSPINI_AGC_SCALE_30 = 5;
        private const short DSPINI_AGC_SCALE_36 = 6;
        private const short DSPINI_AGC_SCALE_42 = 7;
        private const short DSPINI_AGC_SCALE = 12;

        private const short DSPINI_AGC_FAST = 1;
        private const short DSPINI_AGC_MEDI = 2;
        private const short DSPINI_AGC_SLOW = 3;

        /// <summary>
        /// Both entry points come from the agc library, which the DspiniManager static constructor
        /// loads. Each takes the address of the pinned state, and DSPINI_AGC also takes the address
        /// of one frame within the pinned sample buffer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("agc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void DSPINI_AGC_Init(System.IntPtr state, short mode, short smooth);

        [System.Runtime.InteropServices.DllImport("agc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern Int16 DSPINI_AGC(System.IntPtr state, System.IntPtr speechframe);

        /// <summary>Инициализирует обертку DspiniManager.</summary>
        static AudioAutoGainControlDspini()
        {
            // The call does nothing itself, but it forces the DspiniManager static constructor to
            // run, so the native libraries are loaded before any P/Invoke in this class.
            DspiniManager.Initialize();
        }

        public AudioAutoGainControlDspini()
        {
            // The state is pinned for the object's whole life because every native call receives
            // its address and the buffer must not move between calls; Dispose frees the handle.
            m_state = new byte[DSPINI_AGC_STATE_LEN];
            m_state_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_state, System.Runtime.InteropServices.GCHandleType.Pinned);
        }

        /// <summary>Освобождает занятые ресурсы.</summary>
        public void Dispose()
        {
            m_state_pin.Free();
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
            // Divides the level by 12 with integer division and caps the result at 7. Level 50
            // gives 4 (DSPINI_AGC_SCALE_24), level 90 gives 7, and level 100 gives 8, which is
            // capped to 7. Levels 0 to 11 give 0, the value named DSPINI_AGC_DISABLE.
            short mode = (short)Math.Min(DSPINI_AGC_SCALE_42, m_level / DSPINI_AGC_SCALE);
            // Smoothing is always the medium setting; calling this again reinitializes the same
            // pinned state with the new mode.
            DSPINI_AGC_Init(m_state_pin.AddrOfPinnedObject(), mode, DSPINI_AGC_MEDI);
        }

        /// <summary>Производит фильтрацию выборки.</summary>
        /// <remarks>DATA должен содержать кратное число выборок вокодерного кадра!</remarks>
        public void Filter(int sampleRate, byte[] data)
        {
            var src = data;

            // At 8000 Hz, src is the caller's array itself, so the native routine changes data
            // directly; at any other rate it works on a resampled copy.
            if (sampleRate != 8000)
            {
                if (m_resampler == null)
                {
                    m_resampler = new AudioConverter();
                }
                src = m_resampler.Resample(sampleRate, 8000, 1, data);
            }

            // The buffer stays pinned only for the frame loop, so that the base address plus the
            // offset stays valid across calls. The finally block frees the pin even if a native
            // call throws.
            System.Runtime.InteropServices.GCHandle pin = System.Runtime.InteropServices.GCHandle.Alloc(src, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                lock (m_syncRoot)
                {
                    // Steps through whole 320-byte frames and stops when less than a full frame
                    // remains. A trailing partial frame keeps its original bytes, and a buffer
                    // shorter than 320 bytes is not processed at all.
                    for (int idx = 0; idx + DSPINI_AGC_FRAME_LEN <= src.Length; idx += DSPINI_AGC_FRAME_LEN)
                    {
                        DSPINI_AGC(m_state_pin.AddrOfPinnedObject(), pin.AddrOfPinnedObject() + idx);
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception is logged and ends the loop. Frames already processed keep their
                // new values, and the method still goes on to resample back.
                GALVETIX.Audio.AudioLogger.WriteLog(exc, "AGC filter error");
            }
            finally
            {
                pin.Free();
            }

            if (sampleRate != 8000 && m_resampler != null)
            {
                // Converts the processed 8000 Hz copy back to the caller's rate and writes
                // data.Length bytes of it into the caller's array; at these rates this is the only
                // way the result reaches the caller.
                src = m_resampler.Resample(8000, sampleRate, 1, src);
                System.Buffer.BlockCopy(src, 0, data, 0, data.Length);
            }
        }

        /// <summary>Сбрасывает состояние фильтра в defaults.</summary>
        public void Reset()
        {
            // Reinitializes the native state with the stored level, or with 50 if Initialize was
            // never called.
            Initialize(m_level);
        }
    }
}
