/*
 * Decodes mono Opus packets into 16-bit PCM bytes with the managed Concentus decoder. One decoder
 * and one sample buffer are kept for the object's lifetime, so each Decode call only allocates its
 * result array, and Alloc clears decoder history before a new stream.
 */
namespace GALVETIX.Audio.Opus.Managed
{
    class AudioDecoderOpus : AudioDecoder
    {
        private global::Concentus.Structs.OpusDecoder m_decoder;
        private short[] m_outstream;

        public AudioDecoderOpus(AudioCodecInfo codec) : base(codec)
        {
            m_decoder = new global::Concentus.Structs.OpusDecoder(Codec.SampleRate, 1);

            // At 48000 Hz this is 48000*120/1000 = 5760 samples.
            m_outstream = new short[Codec.SampleRate *120/ 1000]; //  max frame size 120 ms

        }
        protected internal override void Alloc()
        {
            m_decoder.ResetState();
        }

        public override byte[] Decode(byte[] data)
        {
            try
            {

                    // The result is the sample count for the single channel; anything thrown here
                    // lands in the catch below, and the method then returns null.
                    int res =m_decoder.Decode(data, 0, data.Length, m_outstream, 0, m_outstream.Length, false);
                            byte[] ret = new byte[res * 2];

                    int k = 0;
                    int p = 0;
                    while (k < res)
                    {
                        short s = m_outstream[k];
                        // Samples are written low byte first, so 960 samples (20 ms at 48000 Hz)
                        // become 1920 bytes.
                        ret[p] = (byte)(s & 0xFF);
                        ret[p + 1] = (byte)(s >> 8 & 0xFF);
                        k++;
                        p += 2;
                    }
                    return ret;

            }
            catch
            {
            }

            return null;
        }

        public bool IsVoiceDetected 
        {
            // Reads the pitch left by the latest Decode; a zero pitch counts as no voice.
            get { return m_decoder.Pitch != 0; }
        }
    }
}
