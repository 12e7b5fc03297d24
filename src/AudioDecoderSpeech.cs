namespace GALVETIX.Audio
{
    using System;
    using System.Text;

    using GALVETIX.Lock;

    using StreamCoders.Decoder;

    /* ******************************************************************** */
    internal class
    AudioDecoderSpeech : AudioDecoder
    {
        /// <summary>
        /// Wraps one SpeechDecoder; every decode locks on that decoder instance, so wrappers
        /// sharing a decoder never call it concurrently.
        /// </summary>
        private SpeechDecoder m_decoder = null;

        /* ******************************************************************** */
        internal
        AudioDecoderSpeech(SpeechDecoder decoder, AudioCodecInfo codec) : base(codec)
            => this.m_decoder = decoder;

        /* ******************************************************************** */
        public override byte[]
        Decode(byte[] data)
        {
            try
            {
                // The lock is keyed on the decoder object itself and waits up to one second.
                using(LockManager.Lock(this.m_decoder, TimeSpan.FromSeconds(1), "AudioDecoderSpeech.Decoder"))
                {
                    byte[] outData;

                    // Input made only of bytes 0, 127 and 255 skips the decoder and yields zeroed
                    // PCM of the scaled length. Empty input also lands here and returns an empty
                    // array.
                    if(!Array.Exists(data, delegate (byte b) { return b != 0 && b != 127 && b != 255; }))
                    {
                        // Output length scales by PCM frame size over frame size, e.g. with 320
                        // and 160, 480 input bytes give 960 zero bytes.
                        outData = new byte[data.Length * this.Codec.GetPcmFrameSize() / this.Codec.GetFrameSize()];
                        return outData;
                    }

                    if(data.Length <= this.m_decoder.MaximumInputDataLength)
                        outData = this.m_decoder.Decode(data, 0, data.Length);
                    else
                    {
                        // Longer input is decoded chunk by chunk into a buffer sized by the same
                        // ratio. A chunk that overruns it makes BlockCopy throw, which yields
                        // null.
                        outData = new byte[data.Length * this.Codec.GetPcmFrameSize() / this.Codec.GetFrameSize()];

                        Int32 inLen = 0;
                        Int32 outLen = 0;

                        while(inLen < data.Length && outLen < outData.Length)
                        {
                            // A maximum of zero means no limit, so the whole remainder becomes one
                            // chunk.
                            byte[] inChunk = new byte[Math.Min(this.m_decoder.MaximumInputDataLength == 0 ? Int32.MaxValue : this.m_decoder.MaximumInputDataLength,
                                                           data.Length - inLen)];
                            Buffer.BlockCopy(data, inLen, inChunk, 0, inChunk.Length);
                            byte[] outChunk = this.m_decoder.Decode(inChunk, 0, inChunk.Length);

                            // One empty chunk result fails the whole call with null rather than
                            // leaving a silent gap.
                            if(outChunk == null || outChunk.Length == 0)
                                return null;

                            Buffer.BlockCopy(outChunk, 0, outData, outLen, outChunk.Length);
                            inLen += inChunk.Length;
                            outLen += outChunk.Length;
                        }
                    }

                    if(outData == null)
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
                this.m_decoder.Dispose();
            }
            catch
            {

            }
        }
    }
}
