/*
 * Parses a WAV header from a seekable stream and returns its audio data converted to a requested
 * codec. The constructor validates the header, reads the format fields and finds the data chunk,
 * recording its offset, size, source codec and duration; it keeps the stream, which Close
 * disposes. Each read method takes either the whole data chunk or a slice given in seconds.
 * convert then splits the interleaved channels and decodes, resamples and, if needed, re-encodes
 * each one. ReadPcm variants return PCM at the file's own rate together with the codec used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GALVETIX.Audio
{
    public class AudioReader : IDisposable
    {
        private Stream m_innerStream;
        private int m_channelCount;
        private int m_sampleRate;
        private int m_bytesPerSample;
        private int m_bitsPerSample;
        private int m_dataOffset;
        private int m_dataSize;
        private int m_format;
        private AudioCodecInfo m_codec;
        private TimeSpan m_duration;

        public AudioReader(Stream stream)
        {
            // The BinaryReader is created with leaveOpen true, so disposing it at the end of the
            // constructor keeps the stream usable for later reads; parsing always starts at offset
            // 0.
            using (var br = new BinaryReader(stream, Encoding.UTF8, true))
            {
                stream.Seek(0, SeekOrigin.Begin);

                // Check RIFF ID
                Int32 chunkId = br.ReadInt32();
                if (chunkId != 0x46464952)
                    throw new Exception("Invalid file format");

                // Skip ChunkSize
                br.ReadInt32();

                // Check WAVE ID 
                Int32 chunkWaveId = br.ReadInt32();
                if (chunkWaveId != 0x45564157)
                    throw new Exception("Invalid file format");

                #region Search fmt chunk

                // Search fmt
                Int32 subchunk1Id = br.ReadInt32();
                // The fmt chunk must directly follow the WAVE ID; a file with any other chunk
                // before it is rejected.
                if (subchunk1Id != 0x20746D66)
                    throw new Exception("Invalid file format");

                Int32 subchunk1Size = br.ReadInt32();
                m_format = br.ReadInt16();
                m_channelCount = br.ReadInt16();
                m_sampleRate = br.ReadInt32();
                
                Int32 byteRate = br.ReadInt32();
                // The fmt chunk's block align (bytes per frame across all channels), named bytes
                // per sample here. It must be at least one byte per channel, which extractChannel
                // depends on.
                m_bytesPerSample = br.ReadInt16();
                m_bitsPerSample = br.ReadInt16();
                if (m_channelCount <= 0 || m_sampleRate <= 0 || m_bytesPerSample < m_channelCount)
                    throw new Exception("Invalid file format");
                // An fmt chunk of 18 bytes or more carries an extension size field, and that many
                // extra bytes are skipped.
                if (subchunk1Size >= 18)
                {
                    Int16 extraParamSize = br.ReadInt16();
                    br.ReadBytes(extraParamSize);
                }

                #endregion

                #region Search data chunk

                Int32 subchunkId = br.ReadInt32();
                Int32 subchunkSize = br.ReadInt32();

                // Search data
                while (subchunkId != 0x61746164)
                {
                    // Non-data chunks are skipped by their size rounded up to an even number, as
                    // RIFF pads chunks to word boundaries; for example, size 5 skips 6 bytes. The
                    // uint cast keeps sizes above Int32.MaxValue positive. Reaching the stream end
                    // before a data chunk throws.
                    stream.Seek(((long)(uint)subchunkSize + 1) / 2 * 2, SeekOrigin.Current);
                    if (stream.Position >= stream.Length)
                        throw new Exception("Invalid file format");

                    subchunkId = br.ReadInt32();
                    subchunkSize = br.ReadInt32();
                }

                long remaining = Math.Max(stream.Length - stream.Position, 0L);
                // The data size is the declared size clamped to the bytes actually left in the
                // stream and to Int32.MaxValue, so a truncated file still loads.
                m_dataSize = (int)Math.Min(Math.Min((uint)subchunkSize, remaining), Int32.MaxValue);
                m_dataOffset = (int)stream.Position;

                // Format tag 1 is accepted only with 16 bits per sample, 6 and 7 map to the A-law
                // and µ-law codecs, and any other tag throws.
                switch(m_format)
                {
                    case 1:
                        if (m_bitsPerSample != 16)
                            throw new Exception("Unsupported file format");
                        m_codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
                        break;

                    case 6:
                        m_codec = AudioCodecInfo.GetCodec(AudioCodecs.ALaw);
                        break;

                    case 7:
                        m_codec = AudioCodecInfo.GetCodec(AudioCodecs.uLaw);
                        break;

                    default:
                        throw new Exception("Unsupported file format");
                }

                // Duration in whole milliseconds from frames divided by rate. For example, 88200
                // data bytes with block align 2 at 44100 Hz give 44100 frames, which is 1000 ms;
                // the long cast keeps the multiplication by 1000 from overflowing.
                m_duration = TimeSpan.FromMilliseconds((int)((long)m_dataSize / m_bytesPerSample * 1000 / m_sampleRate));

                #endregion

                // The reader holds the stream from here on; Close and Dispose dispose it.
                m_innerStream = stream;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public int ChannelCount
        {
            get { return m_channelCount; }
        }

        public AudioCodecInfo GetBestPcmCodec()
        {
            return AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
        }

        public TimeSpan Duration 
        {
            get { return m_duration; }
        }

        /// <summary>
        /// Channel index 0 returns only the first channel; the ReadAllChannels methods pass -1 to
        /// get every channel.
        /// </summary>
        public Byte[] Read(AudioCodecInfo codec, int skipSeconds, int readSeconds)
        {
            return convert(codec, readData(skipSeconds, readSeconds), 0)[0];
        }

        public Byte[] ReadChannel(AudioCodecInfo codec, int channelIndex, int skipSeconds, int readSeconds)
        {
            return convert(codec, readData(skipSeconds, readSeconds), channelIndex)[0];
        }

        public Byte[][] ReadAllChannels(AudioCodecInfo codec, int skipSeconds, int readSeconds)
        {
            return convert(codec, readData(skipSeconds, readSeconds), -1);
        }

        public Byte[] Read(AudioCodecInfo codec)
        {
            return convert(codec, readData(), 0)[0];
        }

        public Byte[] ReadChannel(AudioCodecInfo codec, int channelIndex)
        {
            return convert(codec, readData(), channelIndex)[0];
        }

        public Byte[][] ReadAllChannels(AudioCodecInfo codec)
        {
            return convert(codec, readData(), -1);
        }

        /// <summary>
        /// ReadPcm variants pick the best PCM codec for the file's own sample rate and return it
        /// through codec.
        /// </summary>
        public Byte[] ReadPcm(out AudioCodecInfo codec, int skipSeconds, int readSeconds)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
            return convert(codec, readData(skipSeconds, readSeconds), 0)[0];
        }

        public Byte[] ReadPcmChannel(out AudioCodecInfo codec, int channelIndex, int skipSeconds, int readSeconds)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
            return convert(codec, readData(skipSeconds, readSeconds), channelIndex)[0];
        }

        public Byte[][] ReadPcmAllChannels(out AudioCodecInfo codec, int skipSeconds, int readSeconds)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
            return convert(codec, readData(skipSeconds, readSeconds), -1);
        }

        public Byte[] ReadPcm(out AudioCodecInfo codec)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
            return convert(codec, readData(), 0)[0];
        }

        public Byte[] ReadPcmMono(out AudioCodecInfo codec)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);

            // All channels are converted. A single channel is returned as is; several are passed
            // to AudioMixer.MixAudio along with the first channel's length.
            var chdata = convert(codec, readData(), -1);
            if (chdata == null || chdata.Length == 0)
                return new Byte[0];

            if (chdata.Length == 1)
                return chdata[0];

            return AudioMixer.MixAudio(chdata[0].Length, chdata);
        }

        public Byte[] ReadPcmChannel(out AudioCodecInfo codec, int channelIndex)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
            return convert(codec, readData(), channelIndex)[0];
        }

        public Byte[][] ReadPcmAllChannels(out AudioCodecInfo codec)
        {
            codec = AudioCodecInfo.GetBestPcmCodec(m_sampleRate);
            return convert(codec, readData(), -1);
        }

        /// <summary>
        /// Clearing the field makes a second call do nothing; disposal errors are ignored.
        /// </summary>
        public void Close()
        {
            if (m_innerStream != null)
            {
                try
                {
                    m_innerStream.Dispose();
                }
                catch
                {
                }

                m_innerStream = null;
            }
        }

        /// <summary>
        /// Reads the whole data chunk from the recorded offset with a single Read call.
        /// </summary>
        private Byte[] readData()
        {
            Byte[] data = new Byte[m_dataSize];
            m_innerStream.Seek(m_dataOffset, SeekOrigin.Begin);
            m_innerStream.Read(data, 0, data.Length);

            return data;
        }

        /// <summary>
        /// Converts seconds to bytes as rate × block align and clamps both values to the chunk,
        /// with negative results becoming 0. Example: 8000 Hz with block align 2 gives 16000
        /// bytes/s; skip 2 s and read 3 s on a 40000-byte chunk give skip 32000 and length
        /// min(48000, 8000) = 8000.
        /// </summary>
        private Byte[] readData(int skipSeconds, int readSeconds)
        {
            long bytesPerSecond = (long)m_sampleRate * m_bytesPerSample;
            int skip = (int)Math.Min(Math.Max(skipSeconds * bytesPerSecond, 0L), m_dataSize);
            int length = (int)Math.Max(Math.Min(readSeconds * bytesPerSecond, m_dataSize - skip), 0L);

            Byte[] data = new Byte[length];
            m_innerStream.Seek(m_dataOffset + skip, SeekOrigin.Begin);
            m_innerStream.Read(data, 0, data.Length);

            return data;
        }

        /// <summary>
        /// Turns raw chunk bytes into one array per selected channel, where channelIndex -1 selects
        /// all. Each channel is extracted from the interleaved frames, decoded with a fresh decoder
        /// if the file codec is not PCM, resampled to the target codec's rate, and encoded if the
        /// target is not PCM.
        /// </summary>
        private Byte[][] convert(AudioCodecInfo codec, Byte[] data, int channelIndex)
        {
            // Only indexes at or beyond the channel count are rejected; any negative index selects
            // all channels.
            if (channelIndex >= 0 && channelIndex >= m_channelCount)
                throw new IndexOutOfRangeException();

            // An Opus target is replaced by the Opus codec picked for the file's sample rate.
            if (codec.IsOpus)
                codec = AudioCodecInfo.GetBestOpusCodec(m_sampleRate);

            var chdata = new List<Byte[]>();

            if (data != null && data.Length != 0)
            {
                for (int i = 0; i < m_channelCount; i++)
                {
                    if (channelIndex < 0 || i == channelIndex)
                    {
                        Byte[] d;

                        if (m_channelCount > 1)
                            d = extractChannel(i, data);
                        else
                            d = data;

                        if (d.Length != 0)
                        {
                            if (!m_codec.IsPcm)
                            {
                                var decoder = m_codec.GetDecoder();
                                d = decoder.Decode(d);
                                if (d == null || d.Length == 0)
                                {
                                    decoder.Dispose();
                                    throw new Exception("Decode error");
                                }
                                decoder.Release();
                            }

                            if (m_sampleRate != codec.SampleRate)
                            {
                                using (var resampler = new AudioConverter())
                                    d = resampler.Resample(m_sampleRate, codec.SampleRate, 1, d);
                            }

                            if (!codec.IsPcm)
                            {
                                using (var ms = new MemoryStream())
                                {
                                    var encoder = codec.GetEncoder();
                                    var pcm = new Byte[codec.GetPcmFrameSize()];

                                    // Encodes in fixed frames of GetPcmFrameSize bytes. The frame
                                    // buffer is zeroed before each copy, so the last, partial
                                    // frame is padded with zeros.
                                    for (int n = 0; n < d.Length; )
                                    {
                                        for (int p = 0; p < pcm.Length; p++)
                                            pcm[p] = 0;

                                        System.Buffer.BlockCopy(d, n, pcm, 0, Math.Min(pcm.Length, (d.Length - n)));
                                        var en = encoder.Encode(pcm);
                                        if (en != null && en.Length != 0)
                                        {
                                            ms.Write(en, 0, en.Length);
                                        }
                                        else
                                        {
                                            encoder.Dispose();
                                            throw new Exception("Decode error");
                                        }
                                        n += pcm.Length;
                                    }

                                    encoder.Release();
                                    d = ms.ToArray();
                                }
                            }
                        }

                        chdata.Add(d);
                    }
                }
            }

            // With no input data the result keeps the expected shape: one empty array per channel,
            // or a single empty array when one channel was asked for, so callers that index [0]
            // still get an array.
            if (chdata.Count == 0)
            {
                if (channelIndex < 0)
                {
                    for (int i = 0; i < m_channelCount; i++)
                        chdata.Add(new Byte[0]);
                }
                else
                {
                    chdata.Add(new Byte[0]);
                }
            }

            return chdata.ToArray();
        }

        /// <summary>
        /// Copies one channel out of interleaved frames, with bytes per channel = block align /
        /// channel count. For example, 16-bit stereo with block align 4 gives 2, so channel 1 takes
        /// bytes 2-3 of each 4-byte frame. The loop stops at the first incomplete frame, and the
        /// rest of the output stays zero.
        /// </summary>
        private Byte[] extractChannel(int channelIndex, Byte[] data)
        {
            int bytesPerChannel = m_bytesPerSample / m_channelCount;
            Byte[] chdata = new Byte[data.Length / m_channelCount];

            int i = 0;
            int j = 0;
            while(j + bytesPerChannel <= chdata.Length && i + m_bytesPerSample <= data.Length)
            {
                for (int n = 0; n < bytesPerChannel; n++)
                    chdata[j + n] = data[i + channelIndex * bytesPerChannel + n];

                i += m_bytesPerSample;
                j += bytesPerChannel;
            }
            return chdata;
        }
    }
}
