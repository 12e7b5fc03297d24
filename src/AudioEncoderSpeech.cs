namespace GALVETIX.Audio
{
    using System;
    using System.Text;

    using GALVETIX.Lock;

    using StreamCoders.Encoder;

    /* ******************************************************************** */
    internal class
    AudioEncoderSpeech : AudioEncoder
    {
        /// <summary>
        /// Wraps one SpeechEncoder; encoding locks on that encoder instance, as the decoder wrapper
        /// does.
        /// </summary>
        private SpeechEncoder m_encoder = null;

        /* ******************************************************************** */
        internal
        AudioEncoderSpeech(SpeechEncoder encoder, AudioCodecInfo codec) : base(codec)
            => this.m_encoder = encoder;

        /* ******************************************************************** */
        public override byte[]
        Encode(byte[] data)
        {

            try
            {
                using(LockManager.Lock(this.m_encoder, TimeSpan.FromSeconds(1), "AudioEncoderSpeech.Encoder"))
                {
                    byte[] outData;

                    if(data.Length <= this.m_encoder.MaximumInputDataLength)
                        outData = this.m_encoder.EncodeToBuffer(data);
                    else
                    {
                        // Output is sized by the inverse ratio, e.g. 960 PCM bytes with PCM frame
                        // 320 and frame 160 give 480 bytes.
                        outData = new byte[data.Length * this.Codec.GetFrameSize() / this.Codec.GetPcmFrameSize()];

                        Int32 inLen = 0;
                        Int32 outLen = 0;

                        // The loop also stops once the output buffer is full, so input beyond its
                        // capacity is not encoded. A null chunk throws and yields null.
                        while(inLen < data.Length && outLen < outData.Length)
                        {

                            byte[] inChunk = new byte[Math.Min(this.m_encoder.MaximumInputDataLength == 0 ? Int32.MaxValue : this.m_encoder.MaximumInputDataLength,
                                                           data.Length - inLen)];
                            Buffer.BlockCopy(data, inLen, inChunk, 0, inChunk.Length);
                            byte[] outChunk = this.m_encoder.EncodeToBuffer(inChunk);
                            Buffer.BlockCopy(outChunk, 0, outData, outLen, outChunk.Length);
                            inLen += inChunk.Length;
                            outLen += outChunk.Length;
                        }
                    }

                    // All-zero output, and also empty output, returns null. In the chunked path
                    // any unfilled tail stays zero.
                    if(!Array.Exists(outData, delegate (byte b) { return b != 0; }))
                        return null;

                    return outData;
                }
            }
            catch
            {
                // Any exception, including one from the lock, turns into null.
                return null;
            }
        }

        /* ******************************************************************** */
        public override void
        Dispose()
        {
            try
            {
                this.m_encoder.Dispose();
            }
            catch
            {

            }
        }
    }

}
