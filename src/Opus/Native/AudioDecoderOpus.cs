/*
 * Decodes mono Opus packets into 16-bit PCM bytes by calling the native opus library on a decoder
 * state held in a pinned managed array. The constructor records any setup failure in m_initState,
 * and Alloc and Decode return at once when it is not OPUS_OK. The output buffer stays pinned
 * between calls and grows when the library reports it too small. Dispose frees the pins.
 */
using System;
using System.Runtime.InteropServices;


namespace GALVETIX.Audio.Opus.Native
{
    class AudioDecoderOpus : AudioDecoder
    {
        int m_initState = OpusApi.OPUS_OK;
        byte[] m_state;
        GCHandle m_state_pin;

        byte[] m_outstream;
        GCHandle m_outstream_pin;

        public AudioDecoderOpus(AudioCodecInfo codec) : base(codec)
        {
            m_initState = OpusApi.OPUS_OK;

            // Asks how many bytes a one-channel decoder state needs, so the state can live in a
            // managed array instead of a native allocation.
            int size = OpusApi.opus_decoder_get_size(1);
            if (size <= 0)
            {
                m_initState = OpusApi.OPUS_ALLOC_FAIL;
                return;
            }

            m_state = new byte[size];
            m_state_pin = GCHandle.Alloc(m_state, GCHandleType.Pinned);
            // Pinning keeps the address passed here valid for every later call; a non-OK result
            // disables the decoder.
            m_initState = OpusApi.opus_decoder_init(Marshal.UnsafeAddrOfPinnedArrayElement(m_state, 0), Codec.SampleRate, 1);

            m_outstream = new byte[Codec.SampleRate * 2 * 120 / 1000]; // 2 byte = sample for mono; we use max frame size 120 ms
            m_outstream_pin = GCHandle.Alloc(m_outstream, GCHandleType.Pinned);
        }

        protected internal override void Alloc()
        {
            if (m_initState != OpusApi.OPUS_OK) return;
            // Clears decoder history through the reset ctl; the result is discarded.
            _ = OpusApi.opus_decoder_ctl(Marshal.UnsafeAddrOfPinnedArrayElement(m_state, 0), OpusApi.OPUS_RESET_STATE);
        }
        public override void Dispose()
        {
            base.Dispose();

             // The IsAllocated checks let Dispose run after an early constructor return, when some
             // handles were never allocated.
             if (m_state_pin.IsAllocated)
                m_state_pin.Free();

            if (m_outstream_pin.IsAllocated)
                m_outstream_pin.Free();
        }

        public override byte[] Decode(byte[] data)
        {
            if (m_initState != OpusApi.OPUS_OK) return null;

            GCHandle data_pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                for (int k = 0; k < 3; k++)
                {

                    // The PCM capacity is given in samples, half the byte length; res is the
                    // number of samples decoded.
                    int res = OpusApi.opus_decode(Marshal.UnsafeAddrOfPinnedArrayElement(m_state, 0), Marshal.UnsafeAddrOfPinnedArrayElement(data, 0),  data.Length, Marshal.UnsafeAddrOfPinnedArrayElement(m_outstream, 0), m_outstream.Length / 2,0);
                    if (res == OpusApi.OPUS_BUFFER_TOO_SMALL)
                    {
                        // The old pin is freed before the field is replaced, and the larger buffer
                        // is kept for later calls; three attempts allow two doublings.
                        m_outstream_pin.Free();
                        m_outstream = new byte[m_outstream.Length * 2];
                        m_outstream_pin = GCHandle.Alloc(m_outstream, GCHandleType.Pinned);
                        continue;

                    }
                    else if (res > 0)
                    {
                        byte[] ret =new byte[res*2];
                        System.Buffer.BlockCopy(m_outstream, 0, ret, 0, ret.Length);
                        return ret;
                    }
                    else
                    {
                        // Zero or any other negative error code gives null.
                        return null;
                    }
                }
                return null;
            }
            finally
            {
                if (data_pin.IsAllocated)
                    data_pin.Free();
            }
        }

    }
}
