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
                using(LockManager.Lock(this.m_decoder, TimeSpan.FromSeconds(1), "AudioDecoderSpeech.Decoder"))
                {
                    byte[] outData;

                    if(!Array.Exists(data, delegate (byte b) { return b != 0 && b != 127 && b != 255; }))
                    {
                        outData = new byte[data.Length * this.Codec.GetPcmFrameSize() / this.Codec.GetFrameSize()];
                        return outData;
                    }

                    if(data.Length <= this.m_decoder.MaximumInputDataLength)
                        outData = this.m_decoder.Decode(data, 0, data.Length);
                    else
                    {
                        outData = new byte[data.Length * this.Codec.GetPcmFrameSize() / this.Codec.GetFrameSize()];

                        Int32 inLen = 0;
                        Int32 outLen = 0;

                        while(inLen < data.Length && outLen < outData.Length)
                        {
                            byte[] tmp = new byte[Math.Min(this.m_decoder.MaximumInputDataLength == 0 ? Int32.MaxValue : this.m_decoder.MaximumInputDataLength,
                                                           data.Length - inLen)];
                            Buffer.BlockCopy(data, inLen, tmp, 0, tmp.Length);
                            byte[] tmpOut = this.m_decoder.Decode(tmp, 0, tmp.Length);

                            if(tmpOut == null || tmpOut.Length == 0)
                                return null;

                            Buffer.BlockCopy(tmpOut, 0, outData, outLen, tmpOut.Length);
                            inLen += tmp.Length;
                            outLen += tmpOut.Length;
                        }
                    }

                    if(outData == null)
                        return null;

                    return outData;
                }
            }
            catch
            {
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
