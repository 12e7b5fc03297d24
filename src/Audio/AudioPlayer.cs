/*
 * Plays audio packets on an output device through a background worker task. Callers queue packets
 * with Write, WriteMono or WriteStereo, and the worker started in the constructor drains the queue
 * one packet per loop. For each packet it decodes and resamples each channel, applies optional
 * noise reduction, gain control and volume, interleaves the result and hands it to the device.
 * Open and Close only set request flags; the worker does the actual opening, closing and
 * re-creation of the device under the audio lock, and retries after errors. A static registry of
 * live players lets RefreshDefaultPlayers and RefreshPlayers flag players for reopening after
 * device changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALVETIX.Audio.Utils;
using GALVETIX.Lock;
using GALVETIX.Time;

namespace GALVETIX.Audio
{
    public class AudioPlayer : IDisposable
    {
        /// <summary>
        /// Registry of every constructed, undisposed player, guarded by LockManager.Lock on the
        /// list itself; the static refresh methods walk it to set reopen flags.
        /// </summary>
        private static readonly List<AudioPlayer> m_players = new List<AudioPlayer>(); 

        private PlayerModes m_mode;
        /// <summary>
        /// Packets are queued by the Write methods on the caller's thread and dequeued by playData
        /// on the worker. Open, Close, openEx and closeEx clear the queue so stale audio is not
        /// played after a state change.
        /// </summary>
        private SyncQueue<AudioDataInfo> m_playerData = new SyncQueue<AudioDataInfo>();

        private string m_deviceName;
        /// <summary>
        /// m_open is the state the worker has reached and m_openRequest is the state callers asked
        /// for; playData compares the two to choose between openEx and closeEx. m_reopenRequest
        /// forces a close and re-creation of the device on the next loop.
        /// </summary>
        private bool m_open;
        private bool m_openRequest;
        private bool m_reopenRequest;
        private WaveOut.IWaveOut m_player;
        private Task m_playerTask;
        private bool m_disposed;
        /// <summary>
        /// Set when opening failed or a named device vanished. While it is set, playData keeps
        /// calling openEx at most every 200 ms and no audio is played.
        /// </summary>
        private bool m_openError;
        /// <summary>
        /// Counts open attempts since the last success; openEx stops retrying after 3, unless the
        /// device list was refreshed around the time of creation.
        /// </summary>
        private int m_createAttempt;
        private bool m_firstPacket = true;
        /// <summary>
        /// Time of the last successful initializePlayer, compared with
        /// AudioDeviceInfo.RefreshLastTimePlayer to detect a device list refreshed after the device
        /// was created.
        /// </summary>
        private DateTimeEx m_createTime = DateTimeEx.Now;
        /// <summary>
        /// Name of the system default device at the time a default (blank name) player was created;
        /// openEx uses it to notice that the default changed.
        /// </summary>
        private string m_defaultPlayerName = String.Empty;
        private AudioChannel m_channel = AudioChannel.Stereo;
        
        private short m_volume;
        /// <summary>
        /// Index 1 serves the left or mono side and index 2 the right side. The _1 resamplers
        /// convert the codec rate to the working rate inside decodeData, and the _2 resamplers
        /// convert the working rate to the device rate after filtering. All of them are created
        /// lazily on the worker.
        /// </summary>
        private AudioDecoder m_decoder1;
        private AudioDecoder m_decoder2;
        private AudioConverter m_resampler1_1;
        private AudioConverter m_resampler2_1;
        private AudioConverter m_resampler1_2;
        private AudioConverter m_resampler2_2;

        /// <summary>
        /// A level of 0 turns the filter stage off. The filters themselves are created on first use
        /// in playData and kept until Dispose.
        /// </summary>
        private short m_agcLevel;
        private Filters.AudioAutoGainControl m_agc1;
        private Filters.AudioAutoGainControl m_agc2;

        private short m_nrdLevel;
        private Filters.AudioNoiceReduction m_nrd1;
        private Filters.AudioNoiceReduction m_nrd2;

        /// <summary>
        /// Create AudioPlayer object
        /// </summary>
        public AudioPlayer(String deviceName, PlayerModes mode = PlayerModes.Unknown)
        {
            AudioHelper.Unlock();
            
            m_deviceName = deviceName;
            m_mode = mode;

            // The worker starts at once and runs until Dispose, even before Open is called; an
            // empty device name is labelled "(Default)" in the task name.
            m_playerTask = ThreadManager.StartTask("Player: " + (m_deviceName == String.Empty ? "(Default)" : m_deviceName), playData);
            using (var l = LockManager.Lock(m_players))
                m_players.Add(this);
        }

        /// <summary>
        /// Destroy AudioPlayer object
        /// </summary>
        ~AudioPlayer()
        {
            // The finalizer calls Dispose only if it has not run yet, so the worker task is still
            // stopped and resources are still released when the owner never disposes.
            if (!m_disposed)
                this.Dispose();
        }

        /// <summary>
        /// Dispose AudioPlayer object 
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The player leaves the registry first, so the refresh methods can no longer set
                // flags on a player that is being torn down.
                using (var l = LockManager.Lock(m_players))
                    m_players.Remove(this);

                // Setting m_disposed ends the while loop in playData. Waiting on the task
                // afterwards ensures the worker no longer touches the device, decoders, resamplers
                // and filters freed below.
                m_disposed = true;
                m_openRequest = false;
                m_reopenRequest = false;
                m_open = false;
                if (m_playerTask != null)
                {
                    m_playerTask.Wait();
                    m_playerTask = null;
                }

                uninitializePlayer();

                // Decoders are returned with Release, while resamplers and filters are disposed.
                // Each filter's disposal errors are swallowed on their own, so one failure does
                // not skip the rest.
                if (m_decoder1 != null)
                {
                    m_decoder1.Release();
                    m_decoder1 = null;
                }

                if (m_resampler1_1 != null)
                {
                    m_resampler1_1.Dispose();
                    m_resampler1_1 = null;
                }

                if (m_resampler1_2 != null)
                {
                    m_resampler1_2.Dispose();
                    m_resampler1_2 = null;
                }

                if (m_decoder2 != null)
                {
                    m_decoder2.Release();
                    m_decoder2 = null;
                }

                if (m_resampler2_1 != null)
                {
                    m_resampler2_1.Dispose();
                    m_resampler2_1 = null;
                }

                if (m_resampler2_2 != null)
                {
                    m_resampler2_2.Dispose();
                    m_resampler2_2 = null;
                }

                if (m_agc1 != null)
                {
                    try { m_agc1.Dispose(); } catch { }
                    m_agc1 = null;
                }

                if (m_agc2 != null)
                {
                    try { m_agc2.Dispose(); } catch { }
                    m_agc2 = null;
                }

                if (m_nrd1 != null)
                {
                    try { m_nrd1.Dispose(); } catch { }
                    m_nrd1 = null;
                }

                if (m_nrd2 != null)
                {
                    try { m_nrd2.Dispose(); } catch { }
                    m_nrd2 = null;
                }
            }
            catch
            {
            }

            // Runs even if teardown threw, because the outer catch swallows every error.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Open player
        /// </summary>
        public void Open()
        {
            // Only records the request. The worker notices m_openRequest within one loop and calls
            // openEx, so IsOpen stays false and Write calls are ignored until then.
            m_playerData.Clear();
            m_firstPacket = true;
            m_openRequest = true;
            m_openError = false;
            m_createAttempt = 0;
        }

        /// <summary>
        /// Close player
        /// </summary>
        public void Close()
        {
            // Clearing the request makes playData call closeEx on its next pass while m_open is
            // still true; queued packets are discarded right away.
            m_openRequest = false;
            m_reopenRequest = false;
            m_openError = false;
            m_createAttempt = 0;
            m_firstPacket = true;
            m_playerData.Clear();
        }

        /// <summary>
        /// Get player mode
        /// </summary>
        public PlayerModes Mode
        {
            get { return m_mode; }
        }

        /// <summary>
        /// Get status of player
        /// </summary>
        public bool IsOpen
        {
            // True only once the worker has opened and a device instance exists. A device dropped
            // after a playback error makes this false even though m_open is still set.
            get { return m_open && m_player != null; }
        }

        /// <summary>
        /// Get player status
        /// </summary>
        public bool IsError
        {
            get { return m_openError; }
        }

        /// <summary>
        /// Get or set output channel
        /// </summary>
        public AudioChannel Channel
        {
            get { return m_channel; }
            set { m_channel = value; }
        }

        /// <summary>
        /// Get or set output volume
        /// </summary>
        public short Volume
        {
            get { return m_volume; }
            set { m_volume = value; }
        }

        /// <summary>
        /// Get or set woice level using Gain Control algorytm
        /// </summary>
        public short GainControl
        {
            get { return m_agcLevel; }
            set
            {
                // Existing filters are re-initialized only when the level actually changes. If
                // none exist yet, playData creates them with the new level on the next packet that
                // needs them.
                if (m_agcLevel != value)
                {
                    m_agcLevel = value;
                    if (m_agc1 != null) m_agc1.Initialize(m_agcLevel);
                    if (m_agc2 != null) m_agc2.Initialize(m_agcLevel);
                }
            }
        }

        /// <summary>
        /// Get or set noise reduction level 
        /// </summary>
        public short NoiceReduction
        {
            get { return m_nrdLevel; }
            set
            {
                // Works like GainControl: a changed level re-initializes any existing noise
                // reduction filters, and a level of 0 skips the stage in playData.
                if (m_nrdLevel != value)
                {
                    m_nrdLevel = value;
                    if (m_nrd1 != null) m_nrd1.Initialize(m_nrdLevel);
                    if (m_nrd2 != null) m_nrd2.Initialize(m_nrdLevel);
                }
            }
        }

        /// <summary>
        /// Get name of player
        /// </summary>
        public String DeviceName
        {
            get { return m_deviceName; }
        }

        /// <summary>
        /// Write data to the player
        /// </summary>
        public void Write(AudioDataEventArgs args)
        {
            // Dispatches on the event's Stereo flag. Mono packets carry only Data, and stereo
            // packets carry Data and Data2 as left and right.
            if (args.Stereo)
                WriteStereo(args.Codec, args.Data, args.Data2);
            else
                WriteMono(args.Codec, args.Data);
        }

        /// <summary>
        /// Write data to the player
        /// </summary>
        [Obsolete("This method is obsolete. Please use WriteMono instead")]
        public void Write(AudioCodecInfo codec, byte[] data)
        {
            WriteMono(codec, data);
        }

        /// <summary>
        /// Write data to the player
        /// This method makes sense for single-channel players
        /// </summary>
        public void WriteMono(AudioCodecInfo codec, byte[] data)
        {
            // Packets written while the player is not open or has no device are dropped silently,
            // not buffered.
            if (!m_open || m_player == null)
                return;

            if (data == null || data.Length == 0)
                return;

            m_playerData.Enqueue(new AudioDataInfo(codec, data));
        }

        /// <summary>
        /// Write data to the player
        /// This method makes sense for two-channel players and for simulate stereo effect in one-channel players
        /// </summary>
        public void WriteStereo(AudioCodecInfo codec, byte[] dataLeft, byte[] dataRight)
        {
            if (!m_open || m_player == null)
                return;

            // A stereo packet is queued if at least one side has data; testChannelNeed later skips
            // an empty side.
            if ((dataLeft == null || dataLeft.Length == 0) && (dataRight == null || dataRight.Length == 0))
                return;

            m_playerData.Enqueue(new AudioDataInfo(codec, dataLeft, dataRight));
        }

        /// <summary>
        /// Refresh default players
        /// </summary>
        public static void RefreshDefaultPlayers()
        {
            using (var l = LockManager.Lock(m_players))
            {
                foreach (var player in m_players)
                {
                    // Only open players bound to the default device (blank name) are flagged. The
                    // worker then closes and re-creates them, so they pick up the current system
                    // default.
                    if (String.IsNullOrWhiteSpace(player.m_deviceName) && player.m_open)
                        player.m_reopenRequest = true;
                }
            }
        }

        /// <summary>
        /// Refresh players
        /// </summary>
        public static void RefreshPlayers()
        {
            // The device list is fetched once, outside the registry lock, and checked against
            // every open named player.
            var players = AudioDeviceInfo.GetPlayers();
            using (var l = LockManager.Lock(m_players))
            {
                foreach (var player in m_players)
                {
                    if (!String.IsNullOrWhiteSpace(player.m_deviceName) && player.m_open)
                    {
                        bool found = players.Exists(p => p.Name.Equals(player.m_deviceName));
                        
                        // A player in error whose device is now present, or a healthy player whose
                        // device has disappeared, is flagged for reopening; the other two
                        // combinations need no action.
                        if (player.m_openError & found)
                            player.m_reopenRequest = true;
                        else if (!player.m_openError && !found)
                            player.m_reopenRequest = true;
                    }
                }
            }
        }

        /// <summary>
        /// Worker loop of the player task. Each pass reconciles the requested and actual open
        /// state, handles a pending reopen, then plays at most one queued packet and sleeps.
        /// Exceptions are logged and the loop goes on until Dispose sets m_disposed.
        /// </summary>
        private void playData()
        {
            DateTimeEx reopenTime = DateTimeEx.MinValue;
            // State changes are rate-limited: openEx or closeEx runs at most once per 200 ms,
            // which spaces out retries after open errors.
            TimeSpan reopenTimeout = new TimeSpan(0, 0, 0, 0, 200);

            while (!m_disposed)
            {
                try
                {
                    // Opens when asked to and not yet open or in error; closes when not asked to
                    // but open. A pending reopen request turns an open attempt into closeEx, so
                    // the device is closed before it is re-created.
                    var open = m_openRequest;
                    if ((open && (!m_open || m_openError)) || (!m_openRequest && m_open))
                    {
                        if ((DateTimeEx.Now - reopenTime) > reopenTimeout)
                        {
                            try
                            {
                                if (open && !m_reopenRequest)
                                    openEx();
                                else
                                    closeEx();
                            }
                            finally
                            {
                                // Updated in finally, so a throwing openEx or closeEx still waits
                                // the full timeout before the next attempt.
                                reopenTime = DateTimeEx.Now;
                            }
                        }
                    }

                    if (m_reopenRequest)
                    {
                        m_reopenRequest = false;
                        // The device is closed and disposed and the loop restarts. Because
                        // m_openRequest is still set and m_open is now false, the next pass after
                        // 200 ms runs openEx and creates a fresh device. With no device present,
                        // the flag is only cleared.
                        if (m_player != null)
                        {
                            closeEx();
                            uninitializePlayer();
                            reopenTime = DateTimeEx.Now;
                            continue;
                        }
                    }

                    // Sleep in ms: 10 while idle and 2 while a device is playing, so queued
                    // packets drain faster.
                    int delay = 10;
                    if (m_player != null && m_open && !m_openError)
                    {
                        delay = 2;

                        if (m_playerData.Count > 0)
                        {
                            var info = m_playerData.Dequeue();

                            Byte[] data1 = null;
                            Byte[] data2 = null;
                            bool dropped = false;
                            // Working rate for decoding and filtering. Without filters it equals
                            // the device rate, so the second resampling stage is skipped.
                            int sampleRate = m_player.SampleRate;

                            // With filters on, the working rate comes from the packet's codec
                            // (Opus excepted), is rounded down to a multiple of 8000, then capped
                            // at each active filter's MaxSampleRate. Example: a 44100 Hz codec
                            // gives 44100 / 8000 = 5, so 40000 Hz, unless a cap is lower.
                            if (m_nrdLevel != 0 || m_agcLevel != 0)
                            {
                                if (!info.Codec.IsOpus)
                                    sampleRate = info.Codec.SampleRate;

                                sampleRate = (sampleRate / 8000) * 8000;

                                if (m_nrdLevel != 0 && sampleRate > Filters.AudioNoiceReduction.MaxSampleRate)
                                    sampleRate = Filters.AudioNoiceReduction.MaxSampleRate;

                                if (m_agcLevel != 0 && sampleRate > Filters.AudioAutoGainControl.MaxSampleRate)
                                    sampleRate = Filters.AudioAutoGainControl.MaxSampleRate;
                            }

                            var codec = info.Codec;
                            // Opus packets use the Opus codec entry chosen for the working rate,
                            // not the one in the packet; decodeData resamples only if that entry's
                            // rate still differs.
                            if (codec.IsOpus)
                                codec = AudioCodecInfo.GetBestOpusCodec(sampleRate);

                            // Any decode failure sets dropped and discards the whole packet. In
                            // stereo, a failed left side means the right side is not decoded at
                            // all.
                            if (info.Stereo)
                            {
                                if (!dropped)
                                {
                                    // testChannelNeed skips sides the current Channel setting will
                                    // not output. For example, with Channel = Left the right side
                                    // is never decoded and data2 stays null.
                                    if (testChannelNeed(AudioChannel.Left, info.DataLeft))
                                    {
                                        data1 = decodeData(sampleRate, codec, info.DataLeft, ref m_decoder1, ref m_resampler1_1);
                                        if (data1 == null || data1.Length == 0)
                                            dropped = true;
                                    }
                                }

                                if (!dropped)
                                {
                                    if (testChannelNeed(AudioChannel.Right, info.DataRight))
                                    {
                                        data2 = decodeData(sampleRate, codec, info.DataRight, ref m_decoder2, ref m_resampler2_1);
                                        if (data2 == null || data2.Length == 0)
                                            dropped = true;
                                    }
                                }
                            }
                            else
                            {
                                // Mono packets decode into data1 only; prepareToPlayer later
                                // copies it to both output sides.
                                if (!dropped && testChannelNeed(AudioChannel.Mono, info.Data))
                                {
                                    data1 = decodeData(sampleRate, codec, info.Data, ref m_decoder1, ref m_resampler1_1);
                                    if (data1 == null || data1.Length == 0)
                                        dropped = true;
                                }
                            }

                            if (!dropped)
                            {
                                if (data1 != null)
                                {
                                    // On each side, noise reduction runs before gain control, in
                                    // place on the working-rate PCM. Each side has its own filter
                                    // instances, so their state does not mix.
                                    if (m_nrdLevel != 0)
                                    {
                                        if (m_nrd1 == null)
                                        {
                                            m_nrd1 = new Filters.AudioNoiceReduction();
                                            m_nrd1.Initialize(m_nrdLevel);
                                        }
                                        m_nrd1.Filter(sampleRate, data1);
                                    }

                                    if (m_agcLevel != 0)
                                    {
                                        if (m_agc1 == null)
                                        {
                                            m_agc1 = new Filters.AudioAutoGainControl();
                                            m_agc1.Initialize(m_agcLevel);
                                        }

                                        m_agc1.Filter(sampleRate, data1);
                                    }
                                }

                                if (data2 != null)
                                {
                                    if (m_nrdLevel != 0)
                                    {
                                        if (m_nrd2 == null)
                                        {
                                            m_nrd2 = new Filters.AudioNoiceReduction();
                                            m_nrd2.Initialize(m_nrdLevel);
                                        }
                                        m_nrd2.Filter(sampleRate, data2);
                                    }

                                    if (m_agcLevel != 0)
                                    {
                                        if (m_agc2 == null)
                                        {
                                            m_agc2 = new Filters.AudioAutoGainControl();
                                            m_agc2.Initialize(m_agcLevel);
                                        }

                                        m_agc2.Filter(sampleRate, data2);
                                    }
                                }

                                // Volume is applied in place at the working rate, after filtering.
                                if (data1 != null) AudioHelper.ChangeVolume(data1, m_volume);
                                if (data2 != null) AudioHelper.ChangeVolume(data2, m_volume);

                                // Second resampling stage, from the working rate back to the
                                // device rate, one channel at a time; afterwards sampleRate
                                // matches the device.
                                if (sampleRate != m_player.SampleRate)
                                {
                                    if (data1 != null)
                                    {
                                        if (m_resampler1_2 == null)
                                            m_resampler1_2 = new AudioConverter();

                                        data1 = m_resampler1_2.Resample(sampleRate, m_player.SampleRate, 1, data1);
                                    }

                                    if (data2 != null)
                                    {
                                        if (m_resampler2_2 == null)
                                            m_resampler2_2 = new AudioConverter();

                                        data2 = m_resampler2_2.Resample(sampleRate, m_player.SampleRate, 1, data2);
                                    }

                                    sampleRate = m_player.SampleRate;
                                }

                                try
                                {
                                    // Interleaves the sides into one stereo buffer; an empty
                                    // buffer, where nothing was decoded, is not sent.
                                    var buffer = prepareToPlayer(info.Stereo, data1, data2);
                                    if (buffer != null && buffer.Length != 0)
                                        m_player.PlaySamples(sampleRate, buffer);
                                }
                                catch(Exception exc)
                                {
                                    AudioLogger.WriteLog(exc, "Player '" + m_deviceName + "' write data error");
                                    // A playback failure drops the device instance, so IsOpen
                                    // becomes false and later Write calls are ignored.
                                    uninitializePlayer();
                                }
                            }
                        }
                    }

                    ThreadManager.Sleep(delay);
                }
                catch(Exception exc)
                {
                    // The error is logged and the loop carries on; the worker stops only when
                    // m_disposed is set.
                    AudioLogger.WriteLog(exc, "Player '" + m_deviceName + "' exit by error");
                }
            }
        }

        /// <summary>
        /// Turns one side of a packet into PCM at sampleRate. Non-PCM data goes through the decoder
        /// passed by ref, then the resampler passed by ref converts from codec.SampleRate if
        /// needed. The ref parameters let each side keep its own decoder and resampler across
        /// packets. Returns null on failure.
        /// </summary>
        private Byte[] decodeData(int sampleRate, AudioCodecInfo codec, Byte[] data, ref AudioDecoder decoder, ref AudioConverter resampler)
        {
            if (!codec.IsPcm)
            {
                // The cached decoder is reused only while it was created for the same codec
                // instance (a reference comparison); otherwise it is released and replaced.
                if (decoder == null || !Object.ReferenceEquals(decoder.Codec, codec))
                {
                    if (decoder != null)
                    {
                        decoder.Release();
                        decoder = null;
                    }

                    decoder = codec.GetDecoder();
                }

                data = decoder.Decode(data);
                // On an empty decode result the decoder is disposed and cleared, so the next
                // packet starts with a fresh one.
                if (data == null || data.Length == 0)
                {
                    AudioLogger.WriteLog(AudioLogSeverity.Error, "Player '" + m_deviceName + "' decoder error");
                    decoder.Dispose();
                    decoder = null;
                    return null;
                }
            }

            if (codec.SampleRate != sampleRate)
            {
                if (resampler == null)
                    resampler = new AudioConverter();

                // Resamples a single channel (channel count 1). A failing resampler is also
                // disposed and cleared, and a new one is built on the next call.
                data = resampler.Resample(codec.SampleRate, sampleRate, 1, data);
                if (data == null || data.Length == 0)
                {
                    AudioLogger.WriteLog(AudioLogSeverity.Error, "Player '" + m_deviceName + "' resampler error");
                    resampler.Dispose();
                    resampler = null;
                    return null;
                }
            }

            return data;
        }

        /// <summary>
        /// Opens or re-creates the device under the audio lock; only playData calls it. It sets
        /// m_open even when it fails, leaving m_openError set so that playData keeps retrying.
        /// </summary>
        private void openEx()
        {
            m_reopenRequest = false;

            using (LockManager.LockAudio())
            {
                // Retry throttle: if the device was created more than 1 s after the last device
                // list refresh, attempts stop after 3 and each also needs 1 s since creation. A
                // refresh after creation, or less than 1 s before it, lifts both limits.
                if (m_openError)
                {
                    if ((m_createTime - AudioDeviceInfo.RefreshLastTimePlayer).TotalSeconds > 1)
                    {
                        if (m_createAttempt >= 3)
                            return;

                        if ((DateTimeEx.Now - m_createTime).TotalSeconds < 1)
                            return;
                    }
                }

                m_createAttempt++;

                try
                {
                    // An existing device is kept unless it reports unavailable, predates the last
                    // device list refresh, is a default player whose default changed, or is a
                    // named device no longer listed. In that last case the device is dropped and
                    // the error flag set, with no re-creation.
                    if (m_player == null)
                    {
                        initializePlayer();
                    }
                    else
                    {
                        if (!m_player.Available)
                        {
                            uninitializePlayer();
                            initializePlayer();
                        }
                        else if (m_createTime < AudioDeviceInfo.RefreshLastTimePlayer)
                        {
                            uninitializePlayer();
                            initializePlayer();
                        }
                        else if (String.IsNullOrWhiteSpace(m_deviceName))
                        {
                            var defaultName = AudioDeviceInfo.DefaultPlayer == null ? String.Empty : AudioDeviceInfo.DefaultPlayer.Name;
                            if (m_defaultPlayerName != defaultName)
                            {
                                AudioLogger.WriteLog(AudioLogSeverity.Information, "Player defaut changed: " + m_defaultPlayerName + " -> " + defaultName);
                                uninitializePlayer();
                                initializePlayer();
                            }
                        }
                        else
                        {
                            if (AudioDeviceInfo.FindPlayer(m_deviceName) == null)
                            {
                                AudioLogger.WriteLog(AudioLogSeverity.Warning, "Player not found: " + m_deviceName);
                                m_openError = true;
                                uninitializePlayer();
                            }
                        }
                    }

                    // Queued packets are discarded so audio written before the (re)open is not
                    // played late.
                    m_playerData.Clear();

                    if (m_player != null)
                    {
                        m_player.Open();

                        // Only a successful Open clears the error flag and the attempt counter.
                        m_openError = false;
                        m_createAttempt = 0;
                    }
                }
                catch(Exception exc)
                {
                    AudioLogger.WriteLog(exc, "Player '" + m_deviceName + "' open error");
                    m_openError = true;
                    uninitializePlayer();
                }

                // Set even after a failure; with m_openError also set, IsError reports the failure
                // and playData keeps calling openEx.
                m_open = true;
            }
        }

        /// <summary>
        /// Marks the player closed and resets the error state first. The device instance is kept
        /// for reuse only if IsDataPlayed is true after Close. Otherwise, or if Close throws, it is
        /// disposed and the next openEx creates a new one.
        /// </summary>
        private void closeEx()
        {
            using (LockManager.LockAudio())
            {
                m_open = false;
                m_openError = false;
                m_createAttempt = 0;

                try
                {
                    m_playerData.Clear();
                    if (m_player != null)
                    {
                        m_player.Close();
                        if(!m_player.IsDataPlayed)
                            uninitializePlayer();
                    }
                }
                catch
                {
                    uninitializePlayer();
                }
            }
        }

        /// <summary>
        /// Creates and initializes the device for m_deviceName, refreshing the device list once if
        /// the name is not found. Throws if the device still cannot be found or created; m_player
        /// and m_createTime are assigned only on success.
        /// </summary>
        private void initializePlayer()
        {
            using (LockManager.LockAudio())
            {
                if (AudioDeviceInfo.FindPlayer(m_deviceName) == null)
                {
                    AudioDeviceInfo.RefreshPlayers();

                    if (AudioDeviceInfo.FindPlayer(m_deviceName) == null)
                        throw new Exception("Cannot find Player: " + (m_deviceName == String.Empty ? "(Default)" : m_deviceName));
                }

                var player = AudioDeviceInfo.CreatePlayer();
                if (player == null)
                    throw new Exception("Cannot create Player: " + (m_deviceName == String.Empty ? "(Default)" : m_deviceName));

                try
                {
                    player.Init(m_deviceName);

                    // Records which device counted as default at creation, so openEx can detect a
                    // later change of default.
                    if (String.IsNullOrEmpty(m_deviceName))
                        m_defaultPlayerName = AudioDeviceInfo.DefaultPlayer == null ? String.Empty : AudioDeviceInfo.DefaultPlayer.Name;

                    m_player = player;
                }
                catch
                {
                    try
                    {
                        // A device that failed Init is disposed before the exception is rethrown
                        // to openEx, so a half-initialized instance is never stored.
                        player.Dispose();
                    }
                    catch
                    {
                    }
                    throw;
                }

                m_createTime = DateTimeEx.Now;

                AudioLogger.WriteLog(AudioLogSeverity.Information, "Initialize player: " + (m_deviceName == String.Empty ? "(Default)" : m_deviceName));
            }
        }

        /// <summary>
        /// Detaches m_player under the audio lock before disposing it, so other code sees null at
        /// once. All errors are swallowed, and the log entry is written even when there was no
        /// device.
        /// </summary>
        private void uninitializePlayer()
        {
            try
            {
                using (LockManager.LockAudio())
                {
                    var player = m_player;
                    m_player = null;

                    if (player != null)
                    {
                        try
                        {
                            player.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            AudioLogger.WriteLog(AudioLogSeverity.Information, "Uninitialize player: " + (m_deviceName == String.Empty ? "(Default)" : m_deviceName));
        }

        /// <summary>
        /// Decides whether one side of a packet must be decoded for the current Channel setting.
        /// Empty data is never needed. Mono and Left take the mono or left side, Right takes the
        /// mono or right side, Stereo takes everything, and any other setting takes none.
        /// </summary>
        private bool testChannelNeed(AudioChannel channel, Byte[] data)
        {
            if (data == null || data.Length == 0)
                return false;

            switch (m_channel)
            {
                case AudioChannel.Mono:
                    return channel == AudioChannel.Mono || channel == AudioChannel.Left;

                case AudioChannel.Left:
                    return channel == AudioChannel.Mono || channel == AudioChannel.Left;

                case AudioChannel.Right:
                    return channel == AudioChannel.Mono || channel == AudioChannel.Right;

                case AudioChannel.Stereo:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the interleaved stereo buffer: each 2-byte sample of data1 fills the left slot
        /// and each of data2 the right slot of a 4-byte frame, and for a mono packet data1 feeds
        /// both sides. Example: with 4 bytes per side, i = 0 writes bytes 0-1 (left) and 2-3
        /// (right), and i = 2 writes bytes 4-5 and 6-7.
        /// </summary>
        private Byte[] prepareToPlayer(bool stereo, Byte[] data1, Byte[] data2)
        {
            var d1 = data1;
            var d2 = stereo ? data2 : data1;

            var len1 = d1 == null ? 0 : d1.Length;
            var len2 = d2 == null ? 0 : d2.Length;
            // Output length follows the longer side, so a shorter or missing side is filled with
            // zeros.
            int len = Math.Max(len1, len2);

            #region Проверка режима

            // The Channel setting blanks sides here: None blanks both, Left the right slot and
            // Right the left slot. len is computed before this, so a blanked side still takes up
            // its slots.
            if (m_channel == AudioChannel.None)
            {
                d1 = null;
                d2 = null;
                len1 = 0;
                len2 = 0;
            }
            else if (m_channel == AudioChannel.Left)
            {
                d2 = null;
                len2 = 0;
            }
            else if (m_channel == AudioChannel.Right)
            {
                d1 = null;
                len1 = 0;
            }

            #endregion

            var pcm = new Byte[len * 2];
            for (int i = 0; i < len; i += 2)
            {
                if (i < len1)
                {
                    pcm[i * 2] = d1[i];
                    pcm[i * 2 + 1] = d1[i + 1];
                }

                if (i < len2)
                {
                    pcm[i * 2 + 2] = d2[i];
                    pcm[i * 2 + 3] = d2[i + 1];
                }
            }

            return pcm;
        }
    }
}
