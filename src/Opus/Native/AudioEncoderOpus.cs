/*
 * Encodes 16-bit mono PCM bytes into one Opus packet through the native opus library, keeping the
 * encoder and repacketizer states in pinned managed arrays sized by the library. Input of up to 60
 * ms is encoded directly by encodeEx. Longer input, up to 120 ms and a whole multiple of 20 ms, is
 * split into equal chunks, each encoded by encodeEx, and the repacketizer merges them into one
 * packet. Encode pins the input for the whole call because encodeEx takes addresses inside it.
 * Setup failures are kept in m_initState and make Alloc and Encode do nothing.
 */
using System;
using System.Runtime.InteropServices;


namespace GALVETIX.Audio.Opus.Native
{
    class AudioEncoderOpus : AudioEncoder
    {
        int max_block_len;
        int min_block_len;
        int max_data_len;

        int m_initState = OpusApi.OPUS_OK;
        byte[] m_state;
        GCHandle m_state_pin;

        byte[] m_repacketizer;
        GCHandle m_repacketizer_pin;

         
        byte[] m_outstream;
        GCHandle m_outstream_pin;

        public AudioEncoderOpus(AudioCodecInfo codec) : base(codec)
        {
            m_initState = OpusApi.OPUS_OK;

            int size = OpusApi.opus_encoder_get_size(1);
            if (size <= 0)
            {
                m_initState = OpusApi.OPUS_ALLOC_FAIL;
                return;
            }

            m_state = new byte[size];
            m_state_pin = GCHandle.Alloc(m_state, GCHandleType.Pinned);
            // A failing init leaves m_initState non-OK; setup continues, but Encode will return
            // null.
            m_initState = OpusApi.opus_encoder_init(Marshal.UnsafeAddrOfPinnedArrayElement(m_state, 0), Codec.SampleRate, 1, OpusApi.OPUS_APPLICATION_VOIP);



            size = OpusApi.opus_repacketizer_get_size();
            if (size <= 0)
            {
                m_initState = OpusApi.OPUS_ALLOC_FAIL;
                return;
            }
            // The repacketizer state also lives in a pinned managed array and is initialised again
            // at each merge.
            m_repacketizer = new byte[size];
            m_repacketizer_pin = GCHandle.Alloc(m_repacketizer, GCHandleType.Pinned);

            // Starting output capacity in bytes is 256*6 = 1536 at 48000 Hz; encodeEx and the
            // merge step double it on OPUS_BUFFER_TOO_SMALL and keep the larger buffer.
            m_outstream = new byte[256 * (Codec.SampleRate / 8000)];
            m_outstream_pin = GCHandle.Alloc(m_outstream, GCHandleType.Pinned);

            // Byte lengths of 60, 20 and 120 ms of 16-bit mono audio; at 16000 Hz these are 1920,
            // 640 and 3840.
            max_block_len= Codec.SampleRate/1000 * 2 * 60;
            min_block_len = Codec.SampleRate / 1000 * 2 * 20;
            max_data_len = Codec.SampleRate / 1000 * 2 * 120;

        }

        protected internal override void Alloc()
        {
            if (m_initState != OpusApi.OPUS_OK) return;
            // Clears encoder history through the reset ctl; the result is discarded.
            _ = OpusApi.opus_encoder_ctl(Marshal.UnsafeAddrOfPinnedArrayElement(m_state, 0), OpusApi.OPUS_RESET_STATE);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (m_state_pin.IsAllocated)
                m_state_pin.Free();

            if (m_repacketizer_pin.IsAllocated)
                m_repacketizer_pin.Free();

            if (m_outstream_pin.IsAllocated)
                m_outstream_pin.Free();
        }

        public override byte[] Encode(byte[] data)
        {
            if (m_initState != OpusApi.OPUS_OK) return null;

            // This check returns before the pin below, so no handle needs freeing.
            if (data.Length > max_data_len)
                return null; //Not supported

             // Kept pinned for the whole call because encodeEx hands the library addresses inside
             // data.
             GCHandle data_pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (data.Length > max_block_len)
                {
                    int chunks_cnt;
                    int chunk_size = min_block_len;

                    if (data.Length % min_block_len != 0)
                        return null; //not supported

                    // Picks the largest chunk of 3, 2 or 1 times 20 ms that divides the input; at
                    // 16000 Hz, 3200 bytes (100 ms) fails at 1920 and 1280 and settles on five
                    // 640-byte chunks.
                    for (int k = max_block_len / min_block_len; k > 0; k--)
                    {
                        chunk_size = min_block_len * k;
                        if (data.Length % chunk_size == 0)
                        {
                            break;
                        }
                    }

                    chunks_cnt = data.Length / chunk_size;

                    byte[][] encoded_chunks = new byte[chunks_cnt][];

                    for (int k = 0; k < chunks_cnt; k++)
                    {
                        // encodeEx copies each packet out of m_outstream, so later chunks do not
                        // overwrite earlier ones.
                        encoded_chunks[k] = encodeEx(data, chunk_size * k, chunk_size);
                        if (encoded_chunks[k] == null)
                            return null;
                    }

                    // The repacketizer reads added packets in place, so every chunk stays pinned
                    // until the merged packet has been written.
                    GCHandle[] encoded_chunks_pins = new GCHandle[chunks_cnt];
                    for (int k = 0; k < chunks_cnt; k++)
                    {
                        encoded_chunks_pins[k] = GCHandle.Alloc(encoded_chunks[k], GCHandleType.Pinned);
                    }
                    try
                    {
                        // Init clears any frames left from a previous call.
                        OpusApi.opus_repacketizer_init(Marshal.UnsafeAddrOfPinnedArrayElement(m_repacketizer, 0));
                        for (int k = 0; k < chunks_cnt; k++)
                        {
                            // The library rejects a packet whose mode, bandwidth, frame size or
                            // channel count differs from earlier ones, or one that would push the
                            // total past 120 ms; the whole call then returns null.
                            if (OpusApi.opus_repacketizer_cat(Marshal.UnsafeAddrOfPinnedArrayElement(m_repacketizer, 0), Marshal.UnsafeAddrOfPinnedArrayElement(encoded_chunks[k], 0), encoded_chunks[k].Length) != OpusApi.OPUS_OK)
                            {
                                return null;
                            }
                        }

                        // Up to five attempts, doubling m_outstream each time the output does not
                        // fit; the old pin is freed before the field is replaced.
                        for (int k = 0; k < 5; k++)
                        {
                            int outSize = OpusApi.opus_repacketizer_out(Marshal.UnsafeAddrOfPinnedArrayElement(m_repacketizer, 0), Marshal.UnsafeAddrOfPinnedArrayElement(m_outstream, 0), m_outstream.Length);
                            if (outSize == OpusApi.OPUS_BUFFER_TOO_SMALL)
                            {
                                m_outstream_pin.Free();
                                m_outstream = new byte[m_outstream.Length * 2];
                                m_outstream_pin = GCHandle.Alloc(m_outstream, GCHandleType.Pinned);
                                continue;

                            }
                            else if (outSize > 0)
                            {
                                byte[] ret = new byte[outSize];
                                System.Buffer.BlockCopy(m_outstream, 0, ret, 0, ret.Length);
                                return ret;
                            }
                            else
                            {
                                return null;
                            }
                        }
                        return null;
                    }
                    finally
                    {
                        // Runs on every exit from the merge, including the early null returns
                        // above.
                        for (int k = 0; k < chunks_cnt; k++)
                        {
                            encoded_chunks_pins[k].Free();
                        }
                    }
                }
                else
                {
                    // Input of at most 60 ms is passed to the encoder as one frame.
                    return encodeEx(data, 0, data.Length);
                }
            }
            finally
            {
                if (data_pin.IsAllocated)
                    data_pin.Free();
            }
        }

        /// <summary>
        /// Needs data already pinned by the caller; size is in bytes, and size/2 is the frame
        /// length in samples given to the library.
        /// </summary>
        byte[] encodeEx(byte[] data, int offset, int size) 
        {
              try 
            {
                for (int k = 0; k < 5; k++)
                {

                    // On OPUS_BUFFER_TOO_SMALL the buffer doubles and the call repeats, up to five
                    // tries; zero, another error code or any exception gives null.
                    int res = OpusApi.opus_encode(Marshal.UnsafeAddrOfPinnedArrayElement(m_state, 0), Marshal.UnsafeAddrOfPinnedArrayElement(data, offset), size / 2, Marshal.UnsafeAddrOfPinnedArrayElement(m_outstream, 0), m_outstream.Length);
                    if (res == OpusApi.OPUS_BUFFER_TOO_SMALL)
                    {
                        m_outstream_pin.Free();
                        m_outstream = new byte[m_outstream.Length * 2];
                        m_outstream_pin = GCHandle.Alloc(m_outstream, GCHandleType.Pinned);
                        continue;

                    }
                    else if (res > 0)
                    {
                        byte[] ret = new byte[res];
                        System.Buffer.BlockCopy(m_outstream, 0, ret, 0, ret.Length);
                        return ret;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
