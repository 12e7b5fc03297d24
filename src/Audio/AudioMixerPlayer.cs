/*
 * Mixes audio from several channels, each keyed by an ssrc, on one background loop that fires once
 * per AudioConfig.FrameSizeMs. WriteChannel hands incoming packets to the matching ChannelInfo,
 * which decodes them to the internal PCM codec, optionally runs voice detection, noise reduction
 * and gain control, and queues the result. On each tick processData takes one PCM frame from every
 * channel under the m_channels lock, then mixes outside the lock. Each channel with a handler gets
 * a mix of the other channels minus the ones it muted, re-encoded to the output codec, and Data
 * subscribers get the mix of all channels. Start must run before audio flows, because it picks the
 * PCM codec and the queue limit that channels and the loop depend on.
 */
using GALVETIX.Audio.Filters;
using GALVETIX.Audio.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GALVETIX.Audio
{
    /// <summary>
    /// Audio mixer player used to consolidate multi audio stream.
    /// </summary>
    /// <remarks>
    /// Allows you to mix audio streams async style regulated with regular time pauses. In this mixer you have a simple threshold implementation to 
    /// replace channels with more a lot of silence data. Also this mixer, allows you to mute a particular channel to ignore it and not mix the data.
    /// </remarks>
    public class AudioMixerPlayer : IDisposable
    {       
        /// <summary>
        /// Most bytes a channel may hold before Write resets it, set by Start to 180 ms of PCM, so
        /// buffered latency stays at about 180 ms or less.
        /// </summary>
        private int m_channelQueueMaxLength;        
        /// <summary>
        /// Created by the first Start and left running across Stop; it is cleared when the loop
        /// exits and in Dispose.
        /// </summary>
        private Task m_mixerTask = null;
        /// <summary>
        /// m_open gates WriteChannel and the loop's mixing; m_disposed is the only thing that ends
        /// the loop.
        /// </summary>
        private bool m_open = false;
        private bool m_disposed = false;
        /// <summary>
        /// m_codec is the output codec for every emitted frame; m_codecPcm is the internal mixing
        /// format, chosen again by each Start.
        /// </summary>
        private AudioCodecInfo m_codec = null;
        private AudioCodecInfo m_codecPcm = null;
        private uint m_ssrc = 0u;
        /// <summary>
        /// Sequence number and timestamp are stamped on every frame of one tick, so all outputs of
        /// a tick share them.
        /// </summary>
        private ushort m_seqNumber = 0;
        private uint m_timestamp = 0;
        /// <summary>
        /// Encodes the full mix from PCM to m_codec for the Data event only; each channel has its
        /// own output recoder.
        /// </summary>
        private AudioRecoder m_recoder;
        /// <summary>
        /// Keyed by ssrc; every access, including the mixer loop's reads, locks on the dictionary
        /// itself.
        /// </summary>
        private Dictionary<uint, ChannelInfo> m_channels = new Dictionary<uint, ChannelInfo>();

        /// <summary>
        /// Gets the time instance used to sync all channels.
        /// </summary>
        public Stopwatch Timer { get; } = Stopwatch.StartNew();  

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="codec">Source audio codec</param>
        public AudioMixerPlayer(AudioCodecInfo codec)
        {
            m_codec = codec;
            // Each channel has its own encoder, so this one keeps its own encoder state for the
            // Data stream.
            m_recoder = new AudioRecoder(m_codec);
        }

        /// <summary>
        /// Dispose the object.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Flags are set before waiting so the loop leaves its while and the Wait can
                // return, after at most one sleep of about a frame.
                m_open = false;
                m_disposed = true;

                //Stop the mixer task
                if (m_mixerTask != null)
                {
                    try 
                    {
                        //wait for the task to end
                        try { m_mixerTask.Wait(); }
                        catch { }
                    }
                    finally
                    {
                        //set the task null
                        m_mixerTask = null;
                    }
                }
                // Channels are disposed only after the loop has ended, so no tick reads them
                // during teardown.
                lock (m_channels)
                {
                    foreach (ChannelInfo c in m_channels.Values)
                    {
                        c.Dispose();
                    }
                    m_channels.Clear();
                }

                if (m_recoder != null)
                {
                    try { m_recoder.Dispose(); }
                    catch { }
                    m_recoder = null;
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
            // Subscriber exceptions are swallowed so one failing handler cannot break out of the
            // mixer loop.
            try
            {
                Data?.Invoke(this, e);
            }
            catch { }            
        }

        /// <summary>
        /// Gets or sets mixed audio output source identification.
        /// </summary>
        public uint SSRC
        {
            // Copied into the SSRC of every AudioDataEventArgs the mixer raises.
            get {return m_ssrc;}
            set { m_ssrc = value; }
        }

        /// <summary>
        /// Gets the current audio codec used in the mixer.
        /// </summary>
        public AudioCodecInfo Codec => m_codec;

        /// <summary>
        /// Gets or sets if Voice Activity Detection is used.
        /// </summary>
        public bool UseVoiceDetection { get; set; }

        /// <summary>
        /// Gets or sets Gain Control value
        /// </summary>
        /// <remarks>
        /// 0 - disabled
        /// 1 - low
        /// 2 - medium
        /// 3 - high
        /// </remarks>
        public short GainControl { get; set; }

        /// <summary>
        /// Gets or sets Noice Reduction value
        /// </summary>
        /// <remarks>
        /// 0 - disabled
        /// 1 - low
        /// 2 - medium
        /// 3 - high
        /// </remarks>
        public short NoiceReduction { get; set; }

        /// <summary>
        /// Add new audio channel.
        /// </summary>
        /// <param name="ssrc">Audio channel identificatino</param>
        /// <param name="dataHandler">Data handler</param>
        public void OpenChannel(uint ssrc, EventHandler<AudioDataEventArgs> dataHandler)
        {
            lock(m_channels)
            {
                // Dictionary.Add throws on a duplicate ssrc. The new channel's input recoder uses
                // the PCM codec from the most recent Start, and Start rebuilds it for every
                // channel present at that time.
                m_channels.Add(ssrc, new ChannelInfo(this, ssrc, dataHandler));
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
                // Removal and disposal happen under the same lock, so a later snapshot in
                // processData cannot pick this channel up.
                if(m_channels.TryGetValue(ssrc, out ChannelInfo c))
                {
                    m_channels.Remove(ssrc);
                    c.Dispose();
                }
            }
        }

        /// <summary>
        /// Mute Channel.
        /// </summary>
        /// <param name="ssrc">Audio channel identification (channel that will not received the data of the muted channel)</param>
        /// <param name="targetSsrc">Source to mute identification (channel that will not send any data) 0 to mute all</param>
        /// <param name="mute">True to mute or false to unmute</param>
        public void MuteChannel(uint ssrc, uint targetSsrc, bool mute)
        {
            lock (m_channels)
            {
                if (m_channels.TryGetValue(ssrc, out ChannelInfo channel))
                {
                    // A nonzero target changes one entry; zero acts on every other channel open
                    // right now.
                    if (targetSsrc != 0u)
                    {
                        
                        if (mute)
                        {
                           
                            // The Contains check keeps the list free of duplicates, so one unmute
                            // call fully removes the target.
                            if(!channel.MutedChannels.Contains(targetSsrc))
                                channel.MutedChannels.Add(targetSsrc);
                        }
                        else
                        {
                            channel.MutedChannels.Remove(targetSsrc);
                        }
                    }
                    else
                    {
                        if (mute)
                        {
                            // Example: with channels 1, 2 and 3 open, MuteChannel(1, 0, true)
                            // makes channel 1's list [2, 3]. A channel opened later is not added,
                            // so channel 1 still hears it.
                            channel.MutedChannels.Clear();
                            channel.MutedChannels.AddRange(m_channels.Values.Where(c => c.SSRC != channel.SSRC).Select(v => v.SSRC));
                        }
                        else
                        {
                            channel.MutedChannels.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Force channel reset state.
        /// </summary>
        /// <param name="ssrc">Audio channel identification</param>
        public void ResetChannel(uint ssrc)
        {
            lock(m_channels)
            {
                if(m_channels.TryGetValue(ssrc, out ChannelInfo c))
                {
                    // Drops queued audio and filter state but keeps the channel, its handler and
                    // its mute list.
                    c.Reset();
                }
            }
        }

        /// <summary>
        /// Gets all audio channel ssrc.
        /// </summary>
        /// <returns>Available ssrc</returns>
        public List<uint> GetChannels()
        {
            // Returns a copy, so callers can iterate it while channels open or close.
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
        /// Start mixer processing, after this method you can receive all audio stream with the Data event.
        /// </summary>
        public void Start()
        {
            // Opus is mixed at the OpusWb rate and other codecs at their own rate. The rate is
            // then capped at the maximum of each enabled filter, so changing NoiceReduction or
            // GainControl from off to on only moves the PCM rate at the next Start.
            int sampleRate = m_codec.IsOpus ? AudioCodecInfo.OpusWb.SampleRate : m_codec.SampleRate;
            if (NoiceReduction != 0 && sampleRate > AudioNoiceReduction.MaxSampleRate)
                sampleRate = AudioNoiceReduction.MaxSampleRate;
            if (GainControl != 0 && sampleRate > AudioAutoGainControl.MaxSampleRate)
                sampleRate = AudioAutoGainControl.MaxSampleRate;
            
            m_codecPcm = AudioCodecInfo.GetBestPcmCodec(sampleRate);
            // 180 ms of PCM at the chosen rate is the per-channel queue ceiling that
            // ChannelInfo.Write checks.
            m_channelQueueMaxLength = m_codecPcm.GetFrameSize(180);
            lock (m_channels)
            {
                foreach (KeyValuePair<uint,ChannelInfo> kv in m_channels)
                {
                    // Rebuilds each channel's input recoder for the newly chosen PCM codec and
                    // clears its queue and filters.
                    kv.Value.Start();
                }                
            }
            // Seeds the timestamp from the low 16 bits of the current ticks, so it starts between
            // 0 and 65535.
            m_timestamp = (uint)(Time.DateTimeEx.Now.Ticks & 0xFFFF);            
            m_recoder.Reset();
            // Set only after the channels have been reset, so writes arriving earlier are dropped
            // by WriteChannel instead of landing in queues that are being cleared.
            m_open = true;

            //Start the mixer task
            if(m_mixerTask == null)
            {
                // Only one loop runs at a time; a Start after Stop reuses the loop that is still
                // running.
                m_mixerTask = ThreadManager.StartTask("Audio Mixer", processData);
            }
        }

        /// <summary>
        /// Stop mixer processing and clear all data from memory.
        /// </summary>
        public void Stop()
        {
            // The loop keeps running; it sees m_open is false, resets its stopwatch and polls
            // every 10 ms until the next Start.
            m_open = false;
            lock (m_channels)
            {
                foreach (KeyValuePair<uint, ChannelInfo> kv in m_channels)
                {
                    kv.Value.Stop();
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
            try
            {
                // Packets written before Start or after Stop are discarded.
                if (!m_open) return;

                ChannelInfo c;
                lock (m_channels)
                {
                    if (!m_channels.TryGetValue(ssrc, out c))
                        return;
                    // Decoding and filtering run while holding the dictionary lock, so a
                    // concurrent CloseChannel cannot dispose the channel mid-write, and a mixer
                    // tick waits for the write to finish.
                    c.Write(codec, data);
                }
            }
            catch { }
        }

        /// <summary>
        /// Process queue audio data and mix togheter sending the data to the handler.
        /// </summary>
        private void processData()
        {
            // timer is the stopwatch time in ms at which the next tick is due. The frame size is
            // computed once, when the loop begins.
            long timer = 0;
            int duration = AudioConfig.FrameSizeMs;
            int channelFrameSize = m_codecPcm.GetFrameSize(duration);

            Stopwatch sw = new Stopwatch();
            while (!m_disposed)
            {
                if (m_open)
                {
                    if (!sw.IsRunning)
                    {
                        // Restarting on the first open pass anchors the schedule at zero after
                        // each Start.
                        sw.Restart();
                        timer = 0;
                    }

                    // If the loop falls behind, ticks run back to back without sleeping. For
                    // instance, with a 20 ms frame, elapsed 65 and timer 40, ticks fire at 40 and
                    // 60, and the loop then sleeps until 80.
                    if (sw.ElapsedMilliseconds >= timer)
                    {
                        // Wraps 65535 back to 0 before the increment, so emitted sequence numbers
                        // run 1 to 65535 and 0 is never sent.
                        if (m_seqNumber == 0xFFFF)
                            m_seqNumber = 0;
                        m_seqNumber++;

                        // The timestamp advances by one frame's worth of m_codec units per tick,
                        // whether or not any channel had data.
                        m_timestamp += m_codec.GetTimestamp(duration);

                        List<ChannelData> datas = new List<ChannelData>();
                        lock (m_channels)
                        {
                            foreach (KeyValuePair<uint, ChannelInfo> kv in m_channels)
                            {
                                // Takes one frame per channel under the lock; Read gives null for
                                // an empty queue, and mixData treats null as silence.
                                datas.Add(new ChannelData(kv.Value, kv.Value.Read(channelFrameSize)));
                            }
                        }

                        foreach (ChannelData d in datas)
                        {
                            if (d.Channel.DataHandler != null)
                            {
                                // Each listener gets every other channel except the ones it muted,
                                // with its own audio left out; activeSsrc and voiceSsrc are worked
                                // out for that listener.
                                byte[] mixingChannelData = d.Channel.ConvertOutput(mixData(channelFrameSize, datas, d, out List<uint> activeSsrc, out List<uint> voiceSsrc));
                                // A null result from the output recoder means nothing is sent for
                                // this channel on this tick.
                                if (mixingChannelData != null)
                                {
                                    try { d.Channel.DataHandler.Invoke(this, new AudioDataEventArgs(m_codec, mixingChannelData, m_seqNumber, m_timestamp) { SSRC = m_ssrc, ActiveSsrc = activeSsrc, VoiceSsrc = voiceSsrc }); }
                                    catch { }
                                }
                            }
                        }


                        if (Data != null)
                        {
                            // The excludeChannel is null here, so every channel is mixed and mute
                            // lists are ignored.
                            byte[] sourceOutputData = m_recoder.Recode(m_codecPcm, mixData(channelFrameSize, datas, null, out _, out _));
                            if (sourceOutputData != null)
                            {
                                try { OnData(new AudioDataEventArgs(m_codec, sourceOutputData, m_seqNumber, m_timestamp) { SSRC = m_ssrc }); }
                                catch { }
                            }
                        }

                        // The deadline moves by exactly one frame, not to the current time, so the
                        // schedule stays tied to the stopwatch and does not drift.
                        timer += duration;
                    }

                    if (m_open)
                    {
                        int time = (int)(timer - sw.ElapsedMilliseconds);
                        // A remaining wait of 1 ms or less is skipped and the loop spins to the
                        // next check instead of sleeping.
                        if (time > 1)
                        {
                            ThreadManager.Sleep(time);
                        }
                    }
                }
                else
                {
                    // Resetting makes the next open pass restart the schedule from zero, not try
                    // to catch up on the paused time.
                    sw.Reset();
                    ThreadManager.Sleep(10);
                }
            }
            m_mixerTask = null;
        }

        /// <summary>
        /// Builds a zeroed frame and passes each included channel's data to AudioMixer.MixAudio
        /// along with it. A channel counts as active if it wrote within the last 1000 ms, even when
        /// its frame was empty or muted. It counts as voiced if detection is on and voice was seen
        /// within 1200 ms. Example: if channel 1 mutes 2, channel 1's frame leaves out 2's audio,
        /// but 2 still shows in its activeSsrc.
        /// </summary>
        private byte[] mixData(int frameSize, List<ChannelData> channels, ChannelData excludeChannel, out List<uint> activeSsrc, out List<uint> voiceSsrc)
        {
            activeSsrc = new List<uint>();
            voiceSsrc = new List<uint>();

            byte[] data = new byte[frameSize];
            foreach (ChannelData c in channels)
            {
                if(c != excludeChannel)
                {
                    //timeout
                    if ((Timer.Elapsed - c.Channel.LastData).TotalMilliseconds < 1000)
                    {
                        activeSsrc.Add(c.Channel.SSRC);
                        if (UseVoiceDetection && c.Channel.LastVoice != TimeSpan.Zero)
                        {
                            if ((Timer.Elapsed - c.Channel.LastVoice).TotalMilliseconds < 1200)
                            {
                                voiceSsrc.Add(c.Channel.SSRC);
                            }
                        }
                    }

                    if(c.Data != null)
                    {
                        if(excludeChannel == null || !excludeChannel.Excludes.Contains(c.Channel.SSRC))
                            AudioMixer.MixAudio(data, c.Data);
                    }                   
                }
            }

            return data;
        }

        /// <summary>
        /// Snapshot of one channel for one tick, used outside the dictionary lock.
        /// </summary>
        private class ChannelData
        {
            public ChannelInfo Channel;            
            public byte[] Data;
            public uint[] Excludes;

            public ChannelData(ChannelInfo channel, byte[] data)
            {
                Channel = channel;                
                Data = data;
                // Copied to an array so a MuteChannel call during mixing cannot change the list
                // being checked.
                Excludes = channel.MutedChannels.ToArray();
            }
        }

        /// <summary>
        /// Pipeline for one channel: input decoding, optional filters and a PCM queue on the way
        /// in; output encoding on the way out.
        /// </summary>
        private class ChannelInfo
        {
            private AudioMixerPlayer m_player;
            private bool m_disposed;
            private uint m_ssrc;            
            private AudioRecoder m_recoderIn;
            private AudioRecoder m_recoderOut;
            private EventHandler<AudioDataEventArgs> m_dataHandler;
            private QueuedStream m_stream;
            private AudioVoiceDetector m_voiceDetector;
            /// <summary>
            /// Runs from the last frame detected as voice; Write uses it to keep sending for 1200
            /// ms after speech stops.
            /// </summary>
            private Stopwatch m_voiceTimer;
            private AudioAutoGainControl m_agc;
            private AudioNoiceReduction m_nrd;

            /// <summary>
            /// Both are measured on the player's Timer. LastVoice stays zero until voice is
            /// detected, and mixData skips the voice check while it is zero.
            /// </summary>
            public TimeSpan LastData { get; private set; } = TimeSpan.Zero;
            public TimeSpan LastVoice { get; private set; } = TimeSpan.Zero;
            /// <summary>
            /// Ssrcs whose audio this channel must not hear; it is read and changed under the
            /// player's m_channels lock.
            /// </summary>
            public List<uint> MutedChannels { get; } = new List<uint>(0);            

            public ChannelInfo(AudioMixerPlayer player, uint ssrc, EventHandler<AudioDataEventArgs> dataHandler)
            {
                m_player = player;
                m_ssrc = ssrc;
                m_stream = new QueuedStream();

                // Built from the PCM codec chosen by the player's most recent Start.
                m_recoderIn = new AudioRecoder(player.m_codecPcm);
                m_recoderOut = new AudioRecoder(player.m_codec);
                m_dataHandler = dataHandler;
                // Starting LastData at now makes a new channel count as active for its first
                // second.
                LastData = player.Timer.Elapsed;
                LastVoice = TimeSpan.Zero;
            }

            public uint SSRC  => m_ssrc;

            public EventHandler<AudioDataEventArgs> DataHandler => m_dataHandler;

            /// <summary>
            /// The input recoder is rebuilt rather than reset because Start may have picked a
            /// different PCM codec; the output codec never changes, so a reset is enough for it.
            /// </summary>
            public void Start()
            {
                m_stream?.Clear();
                m_recoderIn?.Dispose();
                m_recoderIn = new AudioRecoder(m_player.m_codecPcm);
                m_recoderOut?.Reset();
                m_agc?.Reset();
                m_nrd?.Reset();
            }

            /// <summary>
            /// Clears state but keeps every object, so writing can resume after the next Start.
            /// </summary>
            public void Stop()
            {
                m_stream?.Clear(); 
                m_recoderIn?.Reset();
                m_recoderOut?.Reset();
                m_agc?.Reset();
                m_nrd?.Reset();
            }

            /// <summary>
            /// Filters and the detector are dropped, not reset; Write builds them again from the
            /// player's current settings.
            /// </summary>
            public void Reset()
            {
                m_stream.Clear();
                m_recoderIn.Reset();
                m_recoderOut.Reset();

                if(m_voiceDetector != null)
                {
                    m_voiceDetector.Dispose();
                    m_voiceDetector = null;
                    m_voiceTimer = null;
                }
                if(m_agc != null)
                {
                    m_agc.Dispose();
                    m_agc = null;
                }
                if(m_nrd != null)
                {
                    m_nrd.Dispose();
                    m_nrd = null;
                }

                LastData = m_player.Timer.Elapsed;
                LastVoice = TimeSpan.Zero;
            }

            /// <summary>
            /// Order: record activity, enforce the queue limit, decode to PCM, voice gate, noise
            /// reduction, gain control, then queue.
            /// </summary>
            public void Write(AudioCodecInfo codec, byte[] data)
            {
                try
                {
                    if (m_disposed) return;

                    // Updated before any frame is dropped, so a silent channel that keeps sending
                    // still counts as active.
                    LastData = m_player.Timer.Elapsed;

                    //delay is too much, do clear
                    if (m_stream.Length >= m_player.m_channelQueueMaxLength)
                    {
                        // The whole backlog is discarded, not trimmed, once 180 ms have piled up.
                        Reset();                        
                    }

                    // A null from the recoder means the packet produced no PCM, so nothing is
                    // queued.
                    data = m_recoderIn.Recode(codec, data);
                    if (data == null)
                        return;

                    //Voice Activity Detection
                    if (m_player.UseVoiceDetection)
                    {
                        if (m_voiceDetector == null)
                        {
                            // Created lazily at the input PCM rate, which is the rate of the data
                            // it examines.
                            m_voiceDetector = new AudioVoiceDetector(m_recoderIn.Codec.SampleRate);
                            m_voiceTimer = Stopwatch.StartNew();
                        }

                        if (!m_voiceDetector.Detect(data))
                        {
                            //to be slient for a moment without sending silence data
                            if (m_voiceTimer.ElapsedMilliseconds > 1200)
                                return;                            
                        }
                        else
                        {
                            m_voiceTimer.Restart();
                            LastVoice = m_player.Timer.Elapsed;
                        }
                    }
                    else
                    {
                        // Turning detection off releases the detector, so turning it back on
                        // starts with a fresh one.
                        if(m_voiceDetector != null)
                        {
                            m_voiceDetector.Dispose();
                            m_voiceDetector = null;
                            m_voiceTimer = null;
                        }
                    }

                    //Noice Reduction, AGC
                    if (m_player.NoiceReduction != 0)
                    {
                        if (m_nrd == null)
                        {
                            m_nrd = new AudioNoiceReduction();
                        }
                        // A level change on the player makes the filter initialize again at the
                        // new level on the next frame.
                        if(m_nrd.Level != m_player.NoiceReduction)
                        {
                            m_nrd.Initialize(m_player.NoiceReduction);
                        }
                        m_nrd.Filter(m_recoderIn.Codec.SampleRate, data);                       
                    }
                    else
                    {
                        if (m_nrd != null)
                        {
                            m_nrd.Dispose();
                            m_nrd = null;
                        }
                    }

                    //gain control
                    if(m_player.GainControl != 0)
                    {
                        // Gain control runs after noise reduction, on the same PCM frame.
                        if (m_agc == null)
                        {
                            m_agc = new AudioAutoGainControl();
                        }
                        if (m_agc.Level != m_player.GainControl)
                        {
                            m_agc.Initialize(m_player.GainControl);
                        }
                        m_agc.Filter(m_recoderIn.Codec.SampleRate, data);                        
                    }
                    else
                    {
                        if (m_agc != null)
                        {
                            m_agc.Dispose();
                            m_agc = null;
                        }
                    }

                    m_stream.Write(data);
                }
                catch { }
            }

            public byte[] Read(int frameSize)
            {
                // Null for a disposed or empty channel, which the mixer treats as silence.
                if (m_disposed) return null;

                if (m_stream.Length == 0)
                    return null;

                return m_stream.Read(frameSize);
            }

            public byte[] ConvertOutput(byte[] data)
            {
                // Null after Dispose, and processData then sends nothing for this channel.
                return m_recoderOut?.Recode(m_player.m_codecPcm, data);
            }

            public void Dispose()
            {
                // Set first, so any Write or Read that comes later returns at once.
                m_disposed = true;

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

                if (m_stream != null)
                {
                    m_stream.Clear();
                    m_stream = null;
                }

                if (m_voiceDetector != null)
                {
                    m_voiceDetector.Dispose();
                    m_voiceDetector = null;
                }

                if(m_agc != null)
                {
                    m_agc.Dispose();
                    m_agc = null;
                }

                if(m_nrd != null)
                {
                    m_nrd.Dispose();
                    m_nrd = null;
                }

                m_dataHandler = null;
            }
        }
    }
}
