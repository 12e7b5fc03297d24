using GALVETIX.Audio.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace GALVETIX.Audio
{
    /// <summary>
    /// Audio mixer processor used to consolidate multi audio stream.
    /// </summary>
    /// <remarks>
    /// Allows you to mix audio streams sync style
    /// </remarks>
    public class AudioMixerProcessor : IDisposable
    {
        private bool m_open = false;
        private bool m_disposed = false;
        private AudioCodecInfo m_codec = null;
        private AudioCodecInfo m_codecPcm = null;
        private AudioRecoder m_recoderOut;
        private uint m_ssrc = 0u;
        private ushort m_seqNumber = 0;
        private uint m_timestamp = 0;       
        private Dictionary<uint, ChannelInfo> m_channels = new Dictionary<uint, ChannelInfo>();
        private Stopwatch m_timer = new Stopwatch();
        private TimeSpan m_lastDuration = TimeSpan.Zero;
        private object m_syncRoot = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="codec">Source audio codec</param>
        public AudioMixerProcessor(AudioCodecInfo codec)
        {
            m_codec = codec;
            // Mixing is done in PCM at the source codec's rate, or at the OpusWb rate when the
            // source is Opus.
            m_codecPcm = AudioCodecInfo.GetBestPcmCodec(m_codec.IsOpus ? AudioCodecInfo.OpusWb.SampleRate : m_codec.SampleRate);
            m_recoderOut = new AudioRecoder(m_codec);
        }

        /// <summary>
        /// Dispose the object.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Clearing m_open first makes WriteChannel and processData return early while the
                // channels are torn down.
                m_open = false;
                m_disposed = true;
                lock(m_channels)
                {
                    foreach (ChannelInfo c in m_channels.Values)
                    {
                        c.Dispose();
                    }
                    m_channels.Clear();
                }
                if(m_recoderOut != null)
                {
                    m_recoderOut.Dispose();
                    m_recoderOut = null;
                }
            }
            catch { }
        }
       
        /// <summary>
        /// On mixed audio source data event handler.
        /// </summary>
        public event EventHandler<AudioDataEventArgs> Data;
        /// <summary>
        /// On mixed audio source data event handler.
        /// </summary>
        /// <param name="e">Audio event arguments</param>
        /// <remarks>
        /// This event is fired when the mixer mixes all stream togheter and generates any sound.
        /// </remarks>
        protected virtual void OnData(AudioDataEventArgs e)
        {
            try
            {
                Data?.Invoke(this, e);
            }
            catch { }            
        }

        /// <summary>
        /// Returns true if the processor has been started.
        /// </summary>
        public bool IsOpen => m_open; 

        /// <summary>
        /// Gets or sets mixed audio output source identification.
        /// </summary>
        public uint SSRC
        {
            get {return m_ssrc;}
            set { m_ssrc = value; }
        }

        /// <summary>
        /// Gets the current audio codec used in the mixer.
        /// </summary>
        public AudioCodecInfo Codec => m_codec;

        /// <summary>
        /// Add new audio channel.
        /// </summary>
        /// <param name="ssrc">Audio channel identificatino</param>
        /// <param name="dataHandler">Data handler</param>
        public void OpenChannel(uint ssrc, EventHandler<AudioDataEventArgs> dataHandler)
        {
            lock(m_channels)
            {
                // Dictionary.Add throws if a channel with this ssrc is already open.
                m_channels.Add(ssrc, new ChannelInfo(this, ssrc, new QueuedStreamTimestamp(), dataHandler));
            }
        }

        /// <summary>
        /// Close and Remove the audio channel.
        /// </summary>
        /// <param name="ssrc">Audio channel identificatino</param>
        public void CloseChannel(uint ssrc)
        {
            lock (m_channels)
            {
                if(m_channels.TryGetValue(ssrc, out ChannelInfo c))
                {
                    m_channels.Remove(ssrc);
                    c.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets all audio channel ssrc.
        /// </summary>
        /// <returns>Available ssrc</returns>
        public List<uint> GetChannels()
        {
            List<uint> l = new List<uint>();
            lock (m_channels)
            {
                l.AddRange(m_channels.Keys);
            }
            return l;
        }

        /// <summary>
        /// Returns true if the audio channel is open.
        /// </summary>
        /// <param name="ssrc">Audio channel identification</param>
        /// <returns>True if the channel with the specified ssrc is open</returns>
        public bool ChannelExists(uint ssrc)
        {
            lock (m_channels)
            {
                return m_channels.ContainsKey(ssrc);
            }
        }

        /// <summary>
        /// Start mixer processing, after this method you can received all audio stream with the Data event.
        /// </summary>
        public void Start()
        {
            // Seeds the RTP-style timestamp with the low 16 bits of the clock, a value in
            // 0..65535. The later uint additions wrap around.
            m_timestamp = (uint)(Time.DateTimeEx.Now.Ticks & 0xFFFF);

            m_timer.Restart();
            m_lastDuration = TimeSpan.Zero;
            lock (m_channels)
            {
                foreach (KeyValuePair<uint, ChannelInfo> kv in m_channels)
                {
                    // Start clears only the queued audio; Stop also resets the recoders.
                    kv.Value.Stream.Clear();
                }

            }
            m_open = true;            
        }

        /// <summary>
        /// Stop mixer processing and clear all data from memory.
        /// </summary>
        public void Stop()
        {
            m_open = false;
            m_timer.Stop();
            lock (m_channels)
            {
                foreach (KeyValuePair<uint, ChannelInfo> kv in m_channels)
                {
                    kv.Value.Clear();
                }
            }
        }

        /// <summary>
        /// Write data from enqueue in the specific audio channel.
        /// </summary>
        /// <param name="ssrc">Audio channel identificaiton</param>
        /// <param name="codec">Audio data codec</param>
        /// <param name="data">Audio data</param>
        public void WriteChannel(uint ssrc, AudioCodecInfo codec, byte[] data)
        {
            if (!m_open) return;

            TimeSpan now = m_timer.Elapsed;
            // Snaps the elapsed time down to a 20 ms boundary so all channels are written at the
            // same positions. For example, 47.3 ms becomes 40 ms.
            TimeSpan duration = TimeSpan.FromMilliseconds((int)now.TotalMilliseconds / 20 * 20);

            ChannelInfo c;
            lock (m_channels)
            {
                if(!m_channels.TryGetValue(ssrc, out c))
                    return;

                // Recoding happens under the lock because CloseChannel disposes the channel's
                // recoders.
                data = c.RecoderIn.Recode(codec, data);
            }
            if (data != null)
            {
                lock (m_channels)
                {
                    // The channel is looked up again because CloseChannel may have removed and
                    // disposed it while the data was recoded outside the lock.
                    if(!m_channels.TryGetValue(ssrc, out c))
                        return;
                    
                    c.Stream.Write(duration, data);
                }
            }

            // Every writer may drive the mixing clock; m_syncRoot makes sure only one frame is
            // produced at a time.
            lock (m_syncRoot)
            {
                processData(duration);
            }
        }

        /// <summary>
        /// Process enqueue audio data and mix togheter sending the data to the handler.
        /// </summary>
        /// <param name="duration">Audio time position</param>
        private void processData(TimeSpan duration)
        {
            try
            {
                if(!m_open || m_disposed) return;

                //time does not advanced
                if ((duration - m_lastDuration).TotalMilliseconds < AudioConfig.FrameSizeMs) return;

                // When the clock has run more than two frames ahead, skip whole frames until the
                // gap is at most two. With 20 ms frames, a gap of 100 ms drops to 40 ms and only
                // one frame is emitted, so missed frames are dropped rather than caught up.
                while((duration - m_lastDuration).TotalMilliseconds > AudioConfig.FrameSizeMs * 2)
                {
                    m_lastDuration += TimeSpan.FromMilliseconds(AudioConfig.FrameSizeMs);
                }
                
                // The sequence number runs 1..65535 and then wraps to 1, so 0 is never sent after
                // Start.
                if (m_seqNumber == 0xFFFF)
                    m_seqNumber = 0;
                m_seqNumber++;

                uint timeStamp = m_timestamp + m_codec.GetTimestamp(m_lastDuration);

                int channelFrameSize = m_codecPcm.GetFrameSize(AudioConfig.FrameSizeMs);  
                
                // Snapshot of the channels taken under the lock, so handlers run outside it and
                // may open or close channels without changing the dictionary during enumeration.
                List<ChannelData> datas = new List<ChannelData>();
                lock (m_channels)
                {
                    foreach (KeyValuePair<uint, ChannelInfo> kv in m_channels)
                    {
                        datas.Add(new ChannelData(kv.Value, kv.Value.SSRC, kv.Value.Stream.Read(m_lastDuration, channelFrameSize),  kv.Value.DataHandler));
                    }
                }

                foreach(ChannelData d in datas)
                {
                    if (d.DataHandler != null)
                    {
                        // Each handler receives the mix of every other channel, without its own
                        // input. It is encoded with that channel's own RecoderOut, so encoder
                        // state is never shared between listeners.
                        byte[] mixingChannelData = d.Channel.RecoderOut.Recode(m_codecPcm, mixData(channelFrameSize, datas, d));
                        if (mixingChannelData != null)
                        {
                            try { d.DataHandler.Invoke(this, new AudioDataEventArgs(m_codec, mixingChannelData, m_seqNumber, timeStamp) { SSRC = m_ssrc }); }
                            catch { }                                                        
                        }
                    }
                }
                
                if (Data != null)
                {
                    // The shared Data output carries the mix of all channels.
                    byte[] sourceOutputData = m_recoderOut.Recode(m_codecPcm, mixData(channelFrameSize, datas, null));
                    if (sourceOutputData != null)
                    {
                        try { OnData(new AudioDataEventArgs(m_codec, sourceOutputData, m_seqNumber, timeStamp) { SSRC = m_ssrc }); }
                        catch { }                                                
                    }
                }

                // Advances only after a frame was produced. If an exception is swallowed below,
                // the same frame is retried on the next write.
                m_lastDuration += TimeSpan.FromMilliseconds(AudioConfig.FrameSizeMs);
            }
            catch { }            
        }

        private byte[] mixData(int frameSize, List<ChannelData> channels, ChannelData excludeChannel)
        {
            // One slot per channel, minus one when a channel is excluded from its own mix.
            byte[][] datas = new byte[channels.Count - (excludeChannel == null ? 0 : 1)][];

            int index = 0;
            foreach (ChannelData c in channels)
            {
                if (c != excludeChannel)
                {
                    datas[index] = c.Data;
                    index++;
                }
            }

            return AudioMixer.MixAudio(frameSize, datas);
        }

        /// <summary>
        /// One channel's frame for a single mixing pass, held together with the handler captured at
        /// snapshot time.
        /// </summary>
        private class ChannelData
        {
            public ChannelInfo Channel;
            public uint SSRC;
            public byte[] Data;
            public EventHandler<AudioDataEventArgs> DataHandler;

            public ChannelData(ChannelInfo channel, uint ssrc, byte[] data, EventHandler<AudioDataEventArgs> dataHandler)
            {
                Channel = channel;
                SSRC = ssrc;
                Data = data;
                DataHandler = dataHandler;
            }
        }

        /// <summary>
        /// Per-channel state. RecoderIn converts incoming audio to the PCM mixing format, and
        /// RecoderOut encodes that channel's mix back to the processor codec.
        /// </summary>
        private class ChannelInfo
        {
            private uint m_ssrc;            
            private AudioRecoder m_recoderIn;
            private AudioRecoder m_recoderOut;
            private EventHandler<AudioDataEventArgs> m_dataHandler;
            private QueuedStreamTimestamp m_stream;

            public ChannelInfo(AudioMixerProcessor processor, uint ssrc, QueuedStreamTimestamp stream, EventHandler<AudioDataEventArgs> dataHandler)
            {
                m_ssrc = ssrc;
                m_stream = stream;
                m_dataHandler = dataHandler;

                m_recoderIn = new AudioRecoder(processor.m_codecPcm);
                m_recoderOut = new AudioRecoder(processor.m_codec);
            }

            public uint SSRC => m_ssrc;

            public AudioRecoder RecoderIn => m_recoderIn;

            public AudioRecoder RecoderOut => m_recoderOut;

            public EventHandler<AudioDataEventArgs> DataHandler => m_dataHandler;

            public QueuedStreamTimestamp Stream => m_stream;

            public void Clear()
            {
                if (m_stream != null)
                    m_stream.Clear();

                if (m_recoderIn != null)
                    m_recoderIn.Reset();
                if (m_recoderOut !=null)
                    m_recoderOut.Reset();
            }

            public void Dispose()
            {
                if (m_recoderIn != null)
                {
                    m_recoderIn.Dispose();
                    m_recoderIn = null;
                }
                if (m_recoderOut != null)
                {
                    m_recoderOut.Dispose();
                    m_recoderOut = null;
                }
            }
        }
    }
}
