/*
 * Encodes 16-bit mono PCM bytes into one Opus packet with the managed Concentus encoder, set for
 * VoIP use and full bandwidth. Input of up to 60 ms goes straight to encodeEx. Longer input, up to
 * 120 ms, is split into equal chunks that are a whole multiple of 20 ms, and encodeEx encodes each
 * chunk. The repacketizer then joins the resulting packets into one. encodeEx and CreatePacket
 * both write into the m_outstream scratch buffer, so each result is copied out before the buffer
 * is used again.
 */
using System;


namespace GALVETIX.Audio.Opus.Managed
{
    class AudioEncoderOpus : AudioEncoder
    {
        int max_block_len;
        int min_block_len;
        int max_data_len;

        short[] m_instream;
        byte[] m_outstream;

         global::Concentus.Structs.OpusEncoder m_encoder;
        global::Concentus.Structs.OpusRepacketizer m_repacketizer;

        public AudioEncoderOpus(AudioCodecInfo codec) : base(codec)
        {
            // Lengths are in bytes of 16-bit mono audio; at 48000 Hz they are 48*2*60 = 5760 (60
            // ms), 1920 (20 ms) and 11520 (120 ms).
            max_block_len = Codec.SampleRate / 1000 * 2 * 60;
            min_block_len = Codec.SampleRate / 1000 * 2 * 20;
            max_data_len = Codec.SampleRate / 1000 * 2 * 120;

            // 1275 bytes is the largest Opus frame payload in RFC 6716; the merged packet from
            // CreatePacket is written here too.
            m_outstream = new byte[1275];
            m_instream = new short[max_data_len/2];

            m_encoder = new global::Concentus.Structs.OpusEncoder(Codec.SampleRate, 1, global::Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
            m_encoder.MaxBandwidth = global::Concentus.Enums.OpusBandwidth.OPUS_BANDWIDTH_FULLBAND;
        }
        protected internal override void Alloc()
        {
          m_encoder.ResetState();
        }

        public override byte[] Encode(byte[] data)
        {
            try
            {
                if (data.Length > max_data_len)
                    return null; //Not supported
                if (data.Length > max_block_len)
                {
                    int chunks_cnt;
                    int chunk_size = min_block_len;

                    if (data.Length % min_block_len != 0)
                        return null; //not supported

                    // Tries chunk sizes of 3, 2, then 1 times 20 ms and keeps the first that
                    // divides the input; k = 1 always divides after the check above. At 48000 Hz,
                    // 7680 bytes (80 ms) gives two 3840-byte chunks of 40 ms, and 9600 bytes (100
                    // ms) gives five 20 ms chunks.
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
                        encoded_chunks[k] = encodeEx(data, chunk_size * k, chunk_size);
                        if (encoded_chunks[k] == null)
                            return null;
                    }

                    // Created on the first long input and reset on later ones, so packets from an
                    // earlier call are not merged again.
                    if (m_repacketizer == null)
                        m_repacketizer = new Concentus.Structs.OpusRepacketizer();
                    else m_repacketizer.Reset();

                    foreach (byte[] p  in encoded_chunks)
                    {
                        m_repacketizer.AddPacket(p, 0, p.Length);
                    }

                    int outSize = m_repacketizer.CreatePacket(m_outstream, 0, m_outstream.Length);
                    byte[] res = new byte[outSize];
                    System.Buffer.BlockCopy(m_outstream, 0, res, 0, outSize);
                    return res;

                }
                return encodeEx(data, 0, data.Length);

            }
            catch
            {
            }

            return null;
        }

        byte[] encodeEx(byte[] data, int offset, int size) 
        {
              try 
            {
                int sp=0;
                int dp = 0;
                while (sp < size)
                {
                    // BitConverter reads each sample in the machine's byte order.
                    m_instream[dp] = BitConverter.ToInt16(data, offset+sp);
                    sp+=2;
                    dp++;
                }

                // The frame length passed is size/2 samples; a failure at any step is caught and
                // yields null.
                int res = m_encoder.Encode(m_instream, 0, size / 2, m_outstream, 0, m_outstream.Length);


                byte[] ret = new byte[res];
                System.Buffer.BlockCopy(m_outstream, 0, ret, 0, res);
                return ret;

            }
            catch
            {
            }

            return null;
        }
    }
}
