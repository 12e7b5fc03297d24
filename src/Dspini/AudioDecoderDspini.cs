/*
 * Decodes 7-byte compressed voice frames into 320-byte frames of 16-bit PCM through a native
 * vocoder. Its state, its input bit buffer and its output sample buffer all stay pinned for the
 * object's lifetime. Decode serializes calls on one instance and hands the work to decodePlain.
 * decodePlain skips frames that match the shared SilenceFrame pattern; for every other frame,
 * decodeFrame unpacks it into one byte per bit with loadBitstream, runs the native decoder and
 * copies out the samples. A decoded frame that comes out all zero triggers a trial decode of the
 * silence frame, and if that is also all zero the whole call returns null.
 */
using System;

namespace GALVETIX.Audio.Dspini
{
    /// <summary>Low rated Decoder.</summary>
    internal class AudioDecoderDspini : AudioDecoder
    {
        /// <summary>Блокировка использования.</summary>
        private object m_syncRoot = new Object();

        /// <summary>Состояние декодера голоса.</summary>
        private byte[] m_decstate;

        /// <summary>Состояние декодера голоса (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_decstate_pin;

        /// <summary>Кадр из сжатых данных.</summary>
        private byte[] m_bitstream;

        /// <summary>Кадр из сжатых данных (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_bitstream_pin;

        /// <summary>Кадр несжатых данных.</summary>
        private short[] m_pcmstream;

        /// <summary>Кадр несжатых данных (фиксированная ячейка памяти).</summary>
        private System.Runtime.InteropServices.GCHandle m_pcmstream_pin;

        /// <summary>Размер объекта состояния декодера голоса в байтах.</summary>
        private const int DSPINI_DMR_DECSTATE_LEN = 3608;

        private const short DSPINI_DMR_HARD_DECISION = 0;
        /// <summary>
        /// This value is passed to DSPINI_DMR_Decoder_Init in the constructor.
        /// </summary>
        private const short DSPINI_DMR_SOFT_DECISION = 1;

        /// <summary>Размер закодированного голосового кадра в бинарных данных.</summary>
        private const int DSPINI_DMR_BITFRAME_VOC = 49;

        /// <summary>Размер кадра несжатых данных в выборках.</summary>
        private const int DSPINI_DMR_FRAME = 160;

        /// <summary>Размер кадра несжатых данных в байтах.</summary>
        private const int PCM_FRAME = 320;

        /// <summary>Размер закодированного кадра в байтах.</summary>
        private const int DMR_FRAME = 7;

        /// <summary>
        /// Both entry points live in res1033, which DspiniManager loads. The decoder takes a
        /// 49-entry bit buffer and fills the 160-sample buffer whose addresses it receives.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("res1033", EntryPoint = "DSPINI_DMR_Decoder_Init", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void DSPINI_DMR_Decoder_Init(System.IntPtr decstate, Int16 sd);

        [System.Runtime.InteropServices.DllImport("res1033", EntryPoint = "DSPINI_DMR_Voc_Dec", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern short DSPINI_DMR_Voc_Dec(System.IntPtr decstate, System.IntPtr bitstreamframe_input, System.IntPtr speechframe_output);

        /// <summary>Инициализирует обертку DspiniManager.</summary>
        static AudioDecoderDspini()
        {
            // Forces the DspiniManager static constructor to run, so res1033 is loaded before the
            // first P/Invoke.
            DspiniManager.Initialize();
        }

        public AudioDecoderDspini()
            : base(AudioCodecInfo.Ambe)
        {
            try
            {
                // Creating a decoder or an encoder holds DspiniManager.SyncRoot, with a one-second
                // wait, while the buffers are pinned and the native state is initialized.
                using (GALVETIX.Lock.LockManager.LockItem item = GALVETIX.Lock.LockManager.Lock(DspiniManager.SyncRoot, new TimeSpan(0, 0, 1), "Create AudioDecoderDspini"))
                {

                    // Each buffer stays pinned until Dispose because its fixed address is passed
                    // to every native call.
                    m_decstate = new byte[DSPINI_DMR_DECSTATE_LEN];
                    m_decstate_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_decstate, System.Runtime.InteropServices.GCHandleType.Pinned);

                    m_bitstream = new byte[DSPINI_DMR_BITFRAME_VOC];
                    m_bitstream_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_bitstream, System.Runtime.InteropServices.GCHandleType.Pinned);

                    m_pcmstream = new short[DSPINI_DMR_FRAME];
                    m_pcmstream_pin = System.Runtime.InteropServices.GCHandle.Alloc(m_pcmstream, System.Runtime.InteropServices.GCHandleType.Pinned);

                    DSPINI_DMR_Decoder_Init(m_decstate_pin.AddrOfPinnedObject(), DSPINI_DMR_SOFT_DECISION);
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and rethrown, so the caller never receives a decoder
                // whose native state was not initialized.
                GALVETIX.Audio.AudioLogger.WriteLog(exc);
                throw;
            }
        }

        /// <summary>
        /// Frees the pins after the base cleanup; these buffers must not reach native code after
        /// this point.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            m_decstate_pin.Free();
            m_bitstream_pin.Free();
            m_pcmstream_pin.Free();
        }

        /// <remarks>
        /// DATA must aligned by voice frame!
        /// </remarks>
        public override byte[] Decode(byte[] data)
        {
            byte[] result = null;
            // This lock is per instance: the native state and the three buffers are reused for
            // every frame, so two Decode calls on one decoder must not overlap.
            lock (m_syncRoot)
            {
                result = decodePlain(data);
            }

            return result;
        }

        private byte[] decodePlain(byte[] data)
        {
            // Integer division drops trailing bytes. For example, 23 input bytes give 3 frames and
            // 960 output bytes, and the last 2 bytes are ignored; input shorter than 7 bytes gives
            // an empty array.
            int frames = data.Length / DMR_FRAME;
            var output = new byte[frames * PCM_FRAME];
            for (int i = 0; i < frames; i++)
            {
                // Frames that match the silence pattern are not decoded. They stay as 320 zero
                // bytes in the output, and the native state never sees them.
                if (!testSilence(data, DMR_FRAME * i))
                {
                    decodeFrame(data, DMR_FRAME * i, output, PCM_FRAME * i);
                    // An all-zero decoded frame leads to a check decode of SilenceFrame into a
                    // scratch buffer, which also passes through the same native state. If that
                    // result is nonzero, the zero frame is kept and decoding goes on. If it is
                    // zero too, the call returns null and all frames decoded so far are discarded.
                    if (!testDecoded(output, PCM_FRAME * i))
                    {
                        var silenceFrame = new byte[PCM_FRAME];
                        decodeFrame(GALVETIX.Audio.DvsiDongle.AudioEncoderDvsiDongle.SilenceFrame, 0, silenceFrame, 0);
                        if (!testDecoded(silenceFrame, 0))
                        {
                            return null;
                        }
                    }
                }
            }

            return output;
        }

        private void decodeFrame(byte[] dataIn, int offsetIn, byte[] dataOut, int offsetOut)
        {
            loadBitstream(dataIn, offsetIn);
            // The native return value is not read; the result is taken only from the pcm buffer.
            DSPINI_DMR_Voc_Dec(m_decstate_pin.AddrOfPinnedObject(), m_bitstream_pin.AddrOfPinnedObject(), m_pcmstream_pin.AddrOfPinnedObject());

            // Copies all 160 samples, as 320 bytes, into this frame's slot in the output.
            System.Buffer.BlockCopy(m_pcmstream, 0, dataOut, offsetOut, PCM_FRAME);
        }

        private bool testDecoded(byte[] data, int offset)
        {
            // Returns true as soon as any byte of the 320-byte frame is nonzero, and false only
            // for a frame that is zero throughout.
            for (int i = 0; i < PCM_FRAME; i++)
            {
                if (data[offset + i] != 0)
                    return true;
            }
            return false;
        }

        private bool testSilence(byte[] data, int offset)
        {
            // Bytes 0 to 4 must equal SilenceFrame exactly, byte 5 must match only in its high
            // four bits, and byte 6 is not compared. So a frame that differs from SilenceFrame
            // only in the low nibble of byte 5, or only in byte 6, still counts as silence.
            for (int i = 0; i < DMR_FRAME - 2; i++)
            {
                if (GALVETIX.Audio.DvsiDongle.AudioEncoderDvsiDongle.SilenceFrame[i] != data[offset + i])
                {
                    return false;
                }
            }
            if ((GALVETIX.Audio.DvsiDongle.AudioEncoderDvsiDongle.SilenceFrame[DMR_FRAME - 2] & 0xF0) != (data[offset + DMR_FRAME - 2] & 0xF0))
            {
                return false;
            }
            return true;
        }

        /// <remarks>
        /// DATA length must be at least DMR_FRAME!
        /// </remarks>
        private void loadBitstream(byte[] data, int offset)
        {
            // Counts the bits written into m_bitstream across all seven input bytes.
            int j = 0;
            for (int i = 0; i < DMR_FRAME; i++)
            {
                byte mask = data[i + offset];

                // Takes bits most significant first and stores each as a 0 or 1 byte. The count
                // stops at 49, so the last input byte supplies only as many leading bits as are
                // still needed, and its remaining bits are ignored.
                for (int k = 0; k < BITS_IN_BYTE && j < DSPINI_DMR_BITFRAME_VOC; k++, j++)
                {
                    m_bitstream[j] = (byte)((mask & 0x80) == 0 ? 0 : 1);
                    mask <<= 1;
                }

            }
        }
    }
}
