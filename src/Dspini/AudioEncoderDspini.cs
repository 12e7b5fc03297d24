/*
 * Encodes 16-bit PCM in 320-byte frames into 7-byte compressed frames through a native vocoder. It
 * reuses a pinned state, a 160-sample input buffer and a 49-entry bool output buffer for every
 * frame. Encode copies each PCM frame into the input buffer, runs the native encoder, and packs
 * the 49 flags into 7 bytes with loadBitstream, most significant bit first; this is the reverse of
 * the unpacking in AudioDecoderDspini. The gain and noise-suppression settings come from
 * AudioConfig at construction, and construction shares DspiniManager.SyncRoot with decoder
 * creation.
 */
using System;

namespace GALVETIX.Audio.Dspini
{
    /// <summary>Low rated Encoder.</summary>
    internal class AudioEncoderDspini : AudioEncoder
    {
        /// <summary>Блокировка использования.</summary>
        private object m_syncRoot = new Object();


        /// <summary>Состояние кодера голоса.</summary>
        private byte[] m_encstate;

        /// <summary>Состояние кодера голоса (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_encstate_pin;

        /// <summary>Кадр из сжатых данных.</summary>
        private bool[] m_bitstream;

        /// <summary>Кадр из сжатых данных (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_bitstream_pin;

        /// <summary>Кадр несжатых данных.</summary>
        private short[] m_pcmstream;

        /// <summary>Кадр несжатых данных (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_pcmstream_pin;


        /// <summary>Размер объекта состояния кодера голоса в байтах.</summary>
        private const int DSPINI_DMR_ENCSTATE_LEN = 7924;


        /// <summary>Размер закодированного голосового кадра в бинарных данных.</summary>
        private const int DSPINI_DMR_BITFRAME_VOC = 49;

        /// <summary>Размер кадра несжатых данных в выборках.</summary>
        private const int DSPINI_DMR_FRAME = 160;

        /// <summary>Размер кадра несжатых данных в байтах.</summary>
        private const int PCM_FRAME = 320;

        /// <summary>Размер закодированного кадра в байтах.</summary>
        private const int DMR_FRAME = 7;


        private const short DSPINI_DMR_AGC_Disabled = 0;
        private const short DSPINI_DMR_AGC_Enabled_Scale20 = 1;
        private const short DSPINI_DMR_AGC_Enabled_Scale16 = 2;
        private const short DSPINI_DMR_AGC_Enabled_Scale12 = 3;
        private const short DSPINI_DMR_AGC_Enabled_Scale10 = 4;
        private const short DSPINI_DMR_AGC_Enabled_Scale6 = 5;
        private const short DSPINI_DMR_NCSE_Disabled = 0;
        private const short DSPINI_DMR_NCSE_Enabled_ResNoise20 = 1;
        private const short DSPINI_DMR_NCSE_Enabled_ResNoise17 = 2;
        private const short DSPINI_DMR_NCSE_Enabled_ResNoise14 = 3;
        private const short DSPINI_DMR_NCSE_Enabled_ResNoise11 = 4;
        private const short DSPINI_DMR_NCSE_Enabled_ResNoise7 = 5;

        /// <summary>
        /// Both encoder entry points are in res1033. Voc_Enc reads 160 samples from the pinned pcm
        /// buffer and fills the 49 bool flags whose address it receives.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("res1033", EntryPoint = "DSPINI_DMR_Encoder_Init", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void DSPINI_DMR_Encoder_Init(System.IntPtr encstate, short agc, short ncse);

        [System.Runtime.InteropServices.DllImport("res1033", EntryPoint = "DSPINI_DMR_Voc_Enc", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern short DSPINI_DMR_Voc_Enc(System.IntPtr encstate, System.IntPtr speechframe_input, System.IntPtr bitstreamframe_output);

        /// <summary>Инициализирует обертку DspiniManager.</summary>
        static AudioEncoderDspini()
        {
            // Forces the DspiniManager static constructor to run, so res1033 is loaded before the
            // first P/Invoke.
            DspiniManager.Initialize();
        }

        public AudioEncoderDspini()
            : base(AudioCodecInfo.Ambe)
        {
            try
            {
                // Holds the shared DspiniManager.SyncRoot, with a one-second wait, while the
                // buffers are pinned and the native state is initialized.
                using (GALVETIX.Lock.LockManager.LockItem item = GALVETIX.Lock.LockManager.Lock(DspiniManager.SyncRoot, new TimeSpan(0, 0, 1), "Create AudioEncoderDspini"))
                {
                    m_encstate = new byte[DSPINI_DMR_ENCSTATE_LEN];
                    m_encstate_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_encstate, System.Runtime.InteropServices.GCHandleType.Pinned);

                    // Each entry holds one coded bit; loadBitstream later tests each one only for
                    // true or false.
                    m_bitstream = new bool[DSPINI_DMR_BITFRAME_VOC];
                    m_bitstream_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_bitstream, System.Runtime.InteropServices.GCHandleType.Pinned);

                    m_pcmstream = new short[DSPINI_DMR_FRAME];
                    m_pcmstream_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_pcmstream, System.Runtime.InteropServices.GCHandleType.Pinned);

                    // The gain and noise-suppression modes are read from AudioConfig once, here,
                    // and stay fixed for the life of this encoder.
                    DSPINI_DMR_Encoder_Init(m_encstate_pin.AddrOfPinnedObject(), AudioConfig.AGC, AudioConfig.NCSE);
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and rethrown, so a failed construction never yields an
                // encoder.
                GALVETIX.Audio.AudioLogger.WriteLog(exc);
                throw;
            }
        }

        /// <summary>
        /// The pins are freed after the base cleanup; these buffers must not reach native code
        /// afterwards.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            m_encstate_pin.Free();
            m_bitstream_pin.Free();
            m_pcmstream_pin.Free();
        }

        /// <remarks>
        /// DATA must aligned by voice frame!
        /// </remarks>
        public override byte[] Encode(byte[] data)
        {
            //Info: result must be DMR_FRAME*N

            lock (m_syncRoot)
            {
                // Bytes that do not fill a whole 320-byte frame are dropped. For example, 1000
                // bytes give 3 frames (960 bytes used) and 21 output bytes.
                int frames = data.Length / PCM_FRAME;
                byte[] output = new byte[frames * DMR_FRAME];
                for (int i = 0; i < frames; i++)
                {
                    // The 320 bytes fill exactly the 160 shorts of the pinned input buffer, in the
                    // machine's byte order.
                    System.Buffer.BlockCopy(data, PCM_FRAME * i, m_pcmstream, 0, PCM_FRAME);
                    // The native return value is not read; only the bool buffer is used.
                    DSPINI_DMR_Voc_Enc(m_encstate_pin.AddrOfPinnedObject(), m_pcmstream_pin.AddrOfPinnedObject(), m_bitstream_pin.AddrOfPinnedObject());
                    // Packs the bits into the 7-byte slot for frame i, so frame 2 lands at bytes
                    // 14 to 20.
                    loadBitstream(output, DMR_FRAME * i);
                }

                // Any result with no nonzero byte is returned as null rather than as an array.
                // This includes input shorter than one frame, which gives an empty array.
                if (!Array.Exists(output, delegate(byte b) { return b != 0; }))
                {
                    return null;
                }

                return output;
            }
        }

        /// <remarks>
        /// DATA length must be at least DMR_FRAME!
        /// </remarks>
        private void loadBitstream(byte[] data, int offset)
        {
            // Bit counter shared across all seven bytes; it stops at 49.
            int j = 0;
            for (int i = 0; i < DMR_FRAME; i++)
            {
                // Each output byte starts at zero, so bits the encoder does not set, including
                // every position after the 49th bit, stay 0.
                byte mask = 0x0;

                for (int k = 0; k < BITS_IN_BYTE && j < DSPINI_DMR_BITFRAME_VOC; k++, j++)
                {
                    // Entry k of a byte goes to bit 7-k, most significant first. For example,
                    // flags true, false, true at k = 0, 1, 2 set 0x80 and 0x20, giving 0xA0 in the
                    // top three bits.
                    if (m_bitstream[j])
                        mask |= (byte)(1 << (7 - k));
                }

                // Every byte is written even after j has reached 49, so all seven bytes of the
                // slot are overwritten.
                data[offset + i] = mask;
            }
        }
    }
}
