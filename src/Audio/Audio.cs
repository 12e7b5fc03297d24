/*
 * Captures audio from a named or default input device on a background task and optionally runs it
 * through noise reduction, gain control and volume. It encodes the result to a codec and raises
 * Data events carrying a sequence number and timestamp. A second task can decode DTMF digits from
 * a copy of the raw samples. Open and Close only set request flags; the recorder task's loop acts
 * on them, opening, closing or rebuilding the device no more often than every 200 ms. A static
 * registry of live recorders lets the refresh methods flag reopens. The file also renders text to
 * stored speech audio and reads or sets device volume on a -100..100 scale.
 */
namespace GALVETIX.Audio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using GALVETIX.Audio.Filters;
    using GALVETIX.Audio.Utils;
    using GALVETIX.Lock;
    using GALVETIX.Time;
    using WaveIn;

    /// <summary>
    /// The public API and the recorder task share state through plain bool fields without locks, so
    /// the loop sees request flags on its next pass rather than immediately.
    /// </summary>
    public class AudioRecorder : IDisposable
    {
        /// <summary>
        /// Default device name captured when a recorder with an empty device name is initialized;
        /// openEx compares it with the current default to detect a change and rebuild.
        /// </summary>
        private string m_defaultRecorderName = string.Empty;
        /// <summary>
        /// Registry of live instances, always accessed under LockManager.Lock; the constructor
        /// adds, Dispose removes, and the static refresh methods walk it.
        /// </summary>
        private static readonly List<AudioRecorder> m_recorders = new List<AudioRecorder>();
        private IWaveIn m_recorder;
        private GALVETIX.Audio.Filters.IAudioFilter m_filter;
        private string m_deviceName;
        /// <summary>
        /// Updated whenever initializeRecorder runs and compared with
        /// AudioDeviceInfo.RefreshLastTimeRecorder: if the device list was refreshed at or after
        /// this time, openEx rebuilds the device.
        /// </summary>
        private DateTimeEx m_createTime = DateTimeEx.Now;
        private bool m_open; // Recorder Open actual
        private bool m_openRequest; // Recorder Open request
        private bool m_reopenRequest; // Recorder ReOpen request
        /// <summary>
        /// Set when opening fails or the named device is missing; while it is set and an open is
        /// requested, the recorder loop keeps calling openEx.
        /// </summary>
        private bool m_openError;
        /// <summary>
        /// Becomes true once any nonzero byte arrives after an open; closeEx keeps the device
        /// initialized only when it is true, so a device that delivered only silence is recreated
        /// on the next open.
        /// </summary>
        private bool m_dataRecorded;
        private System.Threading.Tasks.Task m_recorderTask;
        private System.Threading.Tasks.Task m_dtmfTask;
        private bool m_disposed = false;
        //
        private AudioCodecInfo m_codec;
        private AudioRecoder m_recoder;
        private AudioConverter m_resampler;
        private ushort m_seqNumber;
        /// <summary>
        /// Seeded from the low 16 bits of the tick count on every open, then advanced by each
        /// frame's duration in codec units; as a uint it wraps on overflow.
        /// </summary>
        private uint m_timestamp;
        //
        private int m_createAttempt;
        private DTMFDecoder m_dtmfDetector;
        /// <summary>
        /// Null unless DTMF decoding was requested, so a non-null value enables the DTMF path; it
        /// is also the lock object for its own contents.
        /// </summary>
        private Queue<byte[]> m_dtmfQueue;
        //
        private short m_volume;
        /// <summary>
        /// A level of zero disables gain control, and the same holds for the noise reduction level
        /// below; both filters are created lazily the first time a frame is processed with a
        /// nonzero level.
        /// </summary>
        private short m_agcLevel;
        private AudioAutoGainControl m_agc;
        private short m_nrdLevel;
        private AudioNoiceReduction m_nrd;
        // Events
        private EventHandler<AudioDataEventArgs> e_data;
        private EventHandler<DTMFEventArgs> e_dtmf;

        /// <summary>
        /// An empty deviceName selects the system default recorder. The recorder task starts at
        /// once but stays idle until Open sets the request flag.
        /// </summary>
        public AudioRecorder(AudioCodecInfo codec, string deviceName, bool decodeDtmf = false, ushort initialSeqNumber = 0)
        {
            AudioHelper.Unlock();
            this.m_deviceName = deviceName;
            this.m_codec = codec;
            this.m_recoder = new AudioRecoder(this.m_codec);
            this.m_seqNumber = initialSeqNumber;
            this.m_recorderTask = ThreadManager.StartTask("Recorder: " + (this.m_deviceName == string.Empty ? "(Default)" : this.m_deviceName), recordData);
            if (decodeDtmf)
            {
                this.m_dtmfDetector = new DTMFDecoder(DTMFDecoder.DecoderModes.PCM);
                // Initialized with the codec rate here; initializeRecorder re-initializes it with
                // the device's actual rate.
                this.m_dtmfDetector.Init(this.m_codec.SampleRate);
                this.m_dtmfQueue = new Queue<byte[]>();
                this.m_dtmfTask = ThreadManager.StartTask("DTMF Detector: " + (this.m_deviceName == string.Empty ? "(Default)" : this.m_deviceName), new Action(processDtmf));
            }
            // Add
            using (LockManager.Lock(m_recorders))
                m_recorders.Add(this);
        }
        /// <summary>
        /// Runs Dispose only if it has not already run; Dispose also suppresses finalization.
        /// </summary>
        ~AudioRecorder()
        {
            if (!this.m_disposed)
                this.Dispose();
        }
        /// <summary>
        /// Sets m_disposed and clears the request flags before waiting, because the recorder loop
        /// exits only once m_disposed is true. Only after the task has finished are the recoder,
        /// resampler, detector and filters disposed, so the loop is no longer using them. Every
        /// failure is swallowed. The DTMF task is not waited on; it stops on its own when it sees
        /// m_disposed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                using (LockManager.Lock(m_recorders))
                    m_recorders.Remove(this);
                //
                this.m_disposed = true;
                this.m_openRequest = false;
                this.m_reopenRequest = false;
                this.m_open = false;
                if (this.m_recorderTask != null)
                {
                    try { this.m_recorderTask.Wait(); }
                    catch { }
                    finally { this.m_recorderTask = null; }
                }
                if (this.m_recoder != null)
                {
                    try { this.m_recoder.Dispose(); }
                    catch { }
                    finally { this.m_recoder = null; }
                }
                if (this.m_resampler != null)
                {
                    try { this.m_resampler.Dispose(); }
                    catch { }
                    finally { this.m_resampler = null; }
                }
                if (this.m_dtmfDetector != null)
                {
                    try { this.m_dtmfDetector.Dispose(); }
                    catch { }
                    this.m_dtmfDetector = null;
                }
                if (this.m_agc != null)
                {
                    try { this.m_agc.Dispose(); }
                    catch { }
                    this.m_agc = null;
                }
                if (this.m_nrd != null)
                {
                    try { this.m_nrd.Dispose(); }
                    catch { }
                    this.m_nrd = null;
                }
                uninitializeRecorder();
            }
            catch { }
            GC.SuppressFinalize(this);
        }

        #region Events

        public event EventHandler<AudioDataEventArgs> Data
        {
            add { this.e_data += value; }
            remove { this.e_data -= value; }
        }
        protected virtual void OnData(AudioDataEventArgs e)
        {
            // Exceptions thrown by Data handlers are swallowed here, so they never reach the
            // caller's try/catch in recordData.
            try { if (this.e_data != null) this.e_data(this, e); } catch { }
        }
        public event EventHandler<DTMFEventArgs> DTMF
        {
            add { this.e_dtmf += value; }
            remove { this.e_dtmf -= value; }
        }
        protected virtual void OnDTMF(DTMFEventArgs e)
        {
            try { if (this.e_dtmf != null) this.e_dtmf(this, e); } catch { }
        }

        #endregion

        /// <summary>
        /// Takes effect on the recorder task within one loop pass, subject to the 200 ms pacing.
        /// Clearing the error state and attempt count ensures earlier failures cannot block a fresh
        /// open.
        /// </summary>
        public void Open()
        {
            this.m_openRequest = true;
            this.m_openError = false;
            this.m_createAttempt = 0;
        }
        /// <summary>
        /// Flushes DTMF on the caller's thread first, raising any digits still held by the detector
        /// and dropping queued audio. Clearing the flags then lets the recorder loop call closeEx.
        /// </summary>
        public void Close()
        {
            this.detectDtmf(true);
            this.m_openRequest = false;
            this.m_reopenRequest = false;
            this.m_openError = false;
            this.m_createAttempt = 0;
        }
        public bool IsOpen { get { return this.m_open; } }
        public short Volume { get { return this.m_volume; } set { this.m_volume = value; } }
        /// <summary>
        /// The existing gain filter is re-initialized only when the level actually changes; if the
        /// filter does not exist yet, it is later created with whatever level is current.
        /// NoiceReduction below follows the same pattern.
        /// </summary>
        public short GainControl
        {
            get { return this.m_agcLevel; }
            set
            {
                if (this.m_agcLevel != value)
                {
                    this.m_agcLevel = value;
                    if (this.m_agc != null)
                        this.m_agc.Initialize(this.m_agcLevel);
                }
            }
        }
        public short NoiceReduction
        {
            get { return this.m_nrdLevel; }
            set
            {
                if (this.m_nrdLevel != value)
                {
                    this.m_nrdLevel = value;
                    if (this.m_nrd != null)
                        this.m_nrd.Initialize(this.m_nrdLevel);
                }
            }
        }

        public string DeviceName { get { return this.m_deviceName; } }
        public AudioCodecInfo Codec { get { return this.m_codec; } }
        /// <summary>
        /// Applied to the current device immediately and handed to every device created later by
        /// initializeRecorder.
        /// </summary>
        public GALVETIX.Audio.Filters.IAudioFilter Filter
        {
            get { return this.m_filter; }
            set
            {
                this.m_filter = value;
                if (this.m_recorder != null)
                    this.m_recorder.Filter = this.m_filter;
            }
        }
        /// <summary>
        /// Runs on the recorder task under the audio lock. Throttle: when the last attempt failed
        /// and the device list has not been refreshed since about a second before creation (for
        /// example, created at 10:00:05 after a refresh at 10:00:00), it gives up after 3 attempts
        /// and waits at least 1 s after the last creation. A newer refresh lifts both limits. The
        /// if/else chain then picks one action: create if absent, rebuild if unavailable, rebuild
        /// if created before the latest refresh, rebuild if the default device changed, or tear
        /// down if the named device vanished.
        /// </summary>
        private void openEx()
        {
            this.m_reopenRequest = false;
            using (LockManager.LockAudio())
            {
                if (this.m_openError && (this.m_createTime - AudioDeviceInfo.RefreshLastTimeRecorder).TotalSeconds > 1)
                {
                    if (this.m_createAttempt >= 3)
                        return;
                    if ((DateTimeEx.Now - this.m_createTime).TotalSeconds < 1)
                        return;
                }

                this.m_createAttempt++;
                try
                {
                    if (this.m_recorder == null)
                        initializeRecorder();
                    else if (!this.m_recorder.Available)
                    {
                        uninitializeRecorder();
                        initializeRecorder();
                    }
                    else if (this.m_createTime <= AudioDeviceInfo.RefreshLastTimeRecorder)
                    {
                        uninitializeRecorder();
                        initializeRecorder();
                    }
                    else if (this.m_deviceName == string.Empty)
                    {
                        string defaultName = AudioDeviceInfo.DefaultRecorder == null ? string.Empty : AudioDeviceInfo.DefaultRecorder.Name;
                        if (this.m_defaultRecorderName != defaultName)
                        {
                            AudioLogger.WriteLog(AudioLogSeverity.Information, "Recorder defaut changed: " + this.m_defaultRecorderName + " -> " + defaultName);
                            uninitializeRecorder();
                            initializeRecorder();
                        }
                    }
                    else if (AudioDeviceInfo.FindRecorder(this.m_deviceName) == null)
                    {
                        AudioLogger.WriteLog(AudioLogSeverity.Error, string.Format("Recorder '{0}' not found", this.m_deviceName));
                        this.m_openError = true;
                        uninitializeRecorder();
                    }

                    this.m_dataRecorded = false;
                    // The seed keeps only the low 16 bits, so it starts between 0 and 65535.
                    this.m_timestamp = (uint)(DateTimeEx.Now.Ticks & 0x0000ffff);
                    if (this.m_filter != null)
                        this.m_filter.Reset();
                    // With no device, for example after a missing device was torn down,
                    // m_openError stays set. m_open still becomes true below, so the loop's
                    // open-and-error condition retries later.
                    if (this.m_recorder != null)
                    {
                        this.m_recorder.Open();
                        this.m_openError = false;
                        this.m_createAttempt = 0;
                    }
                }
                catch (Exception err)
                {
                    AudioLogger.WriteLog(err, "Recorder '" + this.m_deviceName + "' open error");
                    this.m_openError = true;
                    uninitializeRecorder();
                }
                this.m_open = true;
            }
        }
        /// <summary>
        /// Drops queued DTMF audio before taking the audio lock. m_open is cleared first so the
        /// loop stops reading. If the device delivered real data it stays initialized for a quick
        /// reopen; otherwise, or if Close throws, it is disposed.
        /// </summary>
        private void closeEx()
        {
            if (this.m_dtmfQueue != null)
                lock (this.m_dtmfQueue) { this.m_dtmfQueue.Clear(); }

            using (LockManager.LockAudio())
            {
                this.m_open = false;
                this.m_openError = false;
                this.m_createAttempt = 0;
                //
                try
                {
                    if (this.m_recorder != null)
                        this.m_recorder.Close();
                    if (!this.m_dataRecorded)
                        uninitializeRecorder();
                }
                catch
                {
                    uninitializeRecorder();
                }
            }
        }
        /// <summary>
        /// Looks the device up and refreshes the device list once if it is missing, in case it was
        /// plugged in later. It throws when the device still cannot be found or created.
        /// m_createTime is stamped even before those throws, so openEx's one-second spacing counts
        /// from the failed attempt.
        /// </summary>
        private void initializeRecorder()
        {
            using (LockManager.LockAudio())
            {
                AudioDeviceInfo di = AudioDeviceInfo.FindRecorder(this.m_deviceName);
                this.m_createTime = DateTimeEx.Now;
                if (di == null)
                {
                    // A device may have been connected after the recorder initialized. Refresh the list and try again.
                    AudioDeviceInfo.RefreshRecorders();
                    AudioDeviceInfo di2 = AudioDeviceInfo.FindRecorder(this.m_deviceName);
                    this.m_createTime = DateTimeEx.Now;
                    if (di2 == null)
                        throw new Exception("Cannot find Recorder: " + (this.m_deviceName == string.Empty ? "(Default)" : this.m_deviceName));
                }
                IWaveIn rec = AudioDeviceInfo.CreateRecorder();
                if (rec == null)
                    throw new Exception("Cannot create Recorder: " + (this.m_deviceName == string.Empty ? "(Default)" : this.m_deviceName));
                try
                {
                    rec.Init(this.m_deviceName);
                    rec.Filter = this.m_filter;
                    // Remembers which device "default" meant at creation time; openEx compares
                    // this value to detect a change of default.
                    if (string.IsNullOrEmpty(this.m_deviceName))
                        this.m_defaultRecorderName = AudioDeviceInfo.DefaultRecorder == null ? string.Empty : AudioDeviceInfo.DefaultRecorder.Name;

                    // Re-initializes the DTMF detector at the device's own rate, which may differ
                    // from the codec rate used in the constructor.
                    if (this.m_dtmfDetector != null)
                        this.m_dtmfDetector.Init(rec.SampleRate);

                    this.m_recorder = rec;
                    this.m_createTime = DateTimeEx.Now;
                }
                catch
                {
                    // A device that failed during setup is disposed and the error rethrown;
                    // m_recorder is assigned only on success, so it keeps its previous value.
                    try { rec.Dispose(); }
                    catch { }
                    throw;
                }
                AudioLogger.WriteLog(AudioLogSeverity.Information, "Initialize recorder: " + (this.m_deviceName == string.Empty ? "(Default)" : this.m_deviceName));
            }
        }
        private void uninitializeRecorder()
        {
            try
            {
                using (LockManager.LockAudio())
                {
                    // The field is detached before Dispose so it reads null even if Dispose
                    // throws; that exception is swallowed.
                    IWaveIn rec = this.m_recorder;
                    this.m_recorder = null;
                    if (rec != null)
                        try { rec.Dispose(); }
                        catch { }
                }
            }
            catch { }
            AudioLogger.WriteLog(AudioLogSeverity.Information, "Uninitialize recorder: " + (this.m_deviceName == string.Empty ? "(Default)" : this.m_deviceName));
        }
        public bool Muted { get; set; }
        /// <summary>
        /// Loop of the recorder task: each pass reconciles the open request with the actual state,
        /// handles a pending reopen, and then reads, processes, encodes and publishes one buffer.
        /// It sleeps 1 ms while a device is active and 10 ms otherwise. Exceptions are logged and
        /// the loop continues until disposal.
        /// </summary>
        private void recordData()
        {
            DateTimeEx reopenLastTime = DateTimeEx.MinValue;
            TimeSpan reopenInterval = new TimeSpan(0, 0, 0, 0, 200);

            while (!this.m_disposed)
            {
                try
                {
                    // The request is read once so the decision and the action agree. openEx runs
                    // when an open is requested and the recorder is closed or in error; closeEx
                    // runs when it is open without a request. A pending reopen routes to closeEx
                    // instead.
                    bool open = this.m_openRequest;
                    if ((open && (!this.m_open || this.m_openError)) || (!this.m_openRequest && this.m_open))
                    {
                        if ((DateTimeEx.Now - reopenLastTime) > reopenInterval)
                        {
                            try
                            {
                                if (open && !this.m_reopenRequest)
                                    this.openEx();
                                else
                                    this.closeEx();
                            }
                            finally { reopenLastTime = DateTimeEx.Now; }
                        }
                    }

                    // A reopen closes and disposes the device and restarts the loop; with m_open
                    // now false, the open branch recreates the device after the 200 ms pacing.
                    // With no device, the flag is simply cleared.
                    if (this.m_reopenRequest)
                    {
                        this.m_reopenRequest = false;
                        if (this.m_recorder != null)
                        {
                            this.closeEx();
                            this.uninitializeRecorder();
                            reopenLastTime = DateTimeEx.Now;
                            continue;
                        }
                    }

                    int sleep = 10;
                    if (this.m_recorder != null && this.m_open && !this.m_openError)
                    {
                        sleep = 1;

                        // Read Input Samples
                        byte[] pcm = null;
                        try
                        {
                            if (this.m_recorder.SamplesAvailable)
                                pcm = this.m_recorder.GetSamples();
                        }
                        catch (Exception err)
                        {
                            // A failed read closes and disposes the device, and the loop reopens
                            // it later. ObjectDisposedException is not logged, since it arises
                            // when the device was disposed during the read.
                            if (!(err is ObjectDisposedException))
                                AudioLogger.WriteLog(err);
                            this.closeEx();
                            this.uninitializeRecorder();
                            reopenLastTime = DateTimeEx.Now;
                            continue;
                        }

                        if (pcm != null && pcm.Length > 0)
                        {
                            // A single nonzero byte is enough to mark the device as delivering
                            // real audio.
                            for (int i = 0; i < pcm.Length; i++)
                                if (pcm[i] != 0)
                                {
                                    this.m_dataRecorded = true;
                                    break;
                                }

                            // DTMF Detection
                            if (this.m_dtmfQueue != null)
                                lock (this.m_dtmfQueue)
                                {
                                    // DTMF gets its own copy because the volume and filter steps
                                    // below modify pcm in place or replace it.
                                    var work = new byte[pcm.Length];
                                    System.Buffer.BlockCopy(pcm, 0, work, 0, work.Length);
                                    this.m_dtmfQueue.Enqueue(work);
                                }

                            // Setting Volume
                            int sampleRate = this.m_recorder.SampleRate;
                            // Treats the buffer as 16-bit samples, low byte first, and clamps each
                            // to -1..1 rather than zeroing it. For example, 1200 becomes 1, -5
                            // becomes -1, and 0 stays 0.
                            if (this.Muted)
                                for (int x = 0; x < pcm.Length; x += 2)
                                {
                                    short s = BitConverter.ToInt16(pcm, x);
                                    if (s > 1) s = 1; else if (s < -1) s = -1;
                                    pcm[x] = (byte)((s >> 0) & 0x00ff);
                                    pcm[x + 1] = (byte)((s >> 8) & 0x00ff);
                                }
                            else
                            {
                                if (this.m_nrdLevel != 0 || this.m_agcLevel != 0)
                                {
                                    // Processing rate: start from the recoder's best PCM rate for
                                    // the device rate, then lower it to the maximum rate of each
                                    // enabled filter. If it differs from the device rate, the mono
                                    // audio is resampled and sampleRate follows, so the filters
                                    // and RecodePcm get the matching rate.
                                    int rate = this.m_recoder.GetBestPcmCodec(sampleRate).SampleRate;
                                    if (this.m_nrdLevel != 0 && rate > AudioNoiceReduction.MaxSampleRate)
                                        rate = AudioNoiceReduction.MaxSampleRate;
                                    if (this.m_agcLevel != 0 && rate > AudioAutoGainControl.MaxSampleRate)
                                        rate = AudioAutoGainControl.MaxSampleRate;
                                    if (sampleRate != rate)
                                    {
                                        if (this.m_resampler == null)
                                            this.m_resampler = new AudioConverter();
                                        pcm = this.m_resampler.Resample(sampleRate, rate, 1, pcm);
                                        sampleRate = rate;
                                    }
                                    if (this.m_nrdLevel != 0)
                                    {
                                        if (this.m_nrd == null)
                                        {
                                            this.m_nrd = new AudioNoiceReduction();
                                            this.m_nrd.Initialize(this.m_nrdLevel);
                                        }
                                        this.m_nrd.Filter(sampleRate, pcm);
                                    }
                                    if (this.m_agcLevel != 0)
                                    {
                                        if (this.m_agc == null)
                                        {
                                            this.m_agc = new AudioAutoGainControl();
                                            this.m_agc.Initialize(this.m_agcLevel);
                                        }
                                        this.m_agc.Filter(sampleRate, pcm);
                                    }
                                }
                                // Volume is applied after filtering and also runs when both
                                // filters are disabled.
                                AudioHelper.ChangeVolume(pcm, this.m_volume);
                            }

                            // Recode Audio PCM to Audio Codec
                            pcm = this.m_recoder.RecodePcm(sampleRate, pcm);
                            // When encoding yields nothing, the frame is dropped, logged, and the
                            // sequence number and timestamp stay unchanged.
                            if (pcm != null && pcm.Length > 0)
                            {
                                // Increment Sequence number
                                if (this.m_seqNumber == 65535) this.m_seqNumber = 0;
                                this.m_seqNumber++;
                                // Calculate TimeStamp
                                this.m_timestamp += this.m_codec.GetTimestamp((int)this.m_codec.GetFrameTime(pcm).TotalMilliseconds);
                                // Fire Data event
                                try
                                {
                                    this.OnData(new AudioDataEventArgs(this.m_codec, pcm, this.m_seqNumber, this.m_timestamp));
                                }
                                catch (Exception err)
                                {
                                    AudioLogger.WriteLog(err, "Recorder '" + this.m_deviceName + "' write data error");
                                }
                            }
                            else
                                AudioLogger.WriteLog(AudioLogSeverity.Error, "Recorder '" + this.m_deviceName + "' encode error");
                        }
                    }
                    ThreadManager.Sleep(sleep);
                }
                catch (Exception err)
                {
                    AudioLogger.WriteLog(err, "Recorder '" + this.m_deviceName + "' exit by error");
                }
            }
        }
        /// <summary>
        /// DTMF task: every 10 ms it decodes queued audio while open, or flushes and clears while
        /// closed. An exception escaping detectDtmf is logged and ends the task.
        /// </summary>
        private void processDtmf()
        {
            try
            {
                while (!this.m_disposed)
                {
                    this.detectDtmf(!this.m_open);
                    ThreadManager.Sleep(10);
                }
            }
            catch (Exception err)
            {
                AudioLogger.WriteLog(err, "Recorder '" + this.m_deviceName + "' DTMF detection error");
            }
        }

        /// <summary>
        /// The reset path takes the digits still pending in the detector, raises them and empties
        /// the queue. The normal path drains buffers one at a time, holding the queue lock only to
        /// dequeue so the recorder task is not blocked while decoding. The detector lock is needed
        /// because Close calls this method from the caller's thread alongside the DTMF task.
        /// </summary>
        private void detectDtmf(bool reset)
        {
            if (this.m_dtmfQueue == null)
                return;
            if (reset)
            {
                string dtmf;
                lock (this.m_dtmfDetector) { dtmf = this.m_dtmfDetector.DecodeAndReset(); }
                this.raiseDtmf(dtmf);
                lock (this.m_dtmfQueue) { this.m_dtmfQueue.Clear(); }
            }
            else
                while (true)
                {
                    byte[] pcm = null;
                    lock (this.m_dtmfQueue)
                    {
                        if (this.m_dtmfQueue.Count > 0)
                            pcm = this.m_dtmfQueue.Dequeue();
                    }
                    if (pcm == null)
                        break;
                    try
                    {
                        string dtmf;
                        lock (this.m_dtmfDetector) { dtmf = this.m_dtmfDetector.DecodeAndCache(pcm); }
                        this.raiseDtmf(dtmf);
                    }
                    catch (Exception err)
                    {
                        AudioLogger.WriteLog(err, "Recorder 'Ambe' DTMF write error");
                    }
                }
        }
        /// <summary>
        /// One DTMF event per character, in order, so "12" raises two events.
        /// </summary>
        private void raiseDtmf(string dtmf)
        {
            if (!string.IsNullOrEmpty(dtmf))
            {
                AudioLogger.WriteLog(AudioLogSeverity.Debug, "DTMF decoded: " + dtmf);
                foreach (char c in dtmf)
                    this.OnDTMF(new DTMFEventArgs(c));
            }
        }

        /// <summary>
        /// Flags a reopen for each open recorder that follows the default device (blank name); its
        /// recorder task then tears the device down and builds it again.
        /// </summary>
        public static void RefreshDefaultRecorders()
        {
            using (LockManager.Lock(m_recorders))
            {
                foreach (AudioRecorder recorder in m_recorders)
                    if (string.IsNullOrWhiteSpace(recorder.m_deviceName) && recorder.m_open)
                        recorder.m_reopenRequest = true;
            }
        }
        /// <summary>
        /// The device list is fetched before taking the registry lock. For each open, named
        /// recorder, a reopen is flagged only when its state disagrees with reality: in error but
        /// the device is present, or working but the device is gone. Names are compared exactly.
        /// </summary>
        public static void RefreshRecorders()
        {
            List<AudioDeviceInfo> devices = AudioDeviceInfo.GetRecorders();
            using (LockManager.Lock(m_recorders))
            {
                foreach (AudioRecorder recorder in m_recorders)
                    if (!string.IsNullOrWhiteSpace(recorder.m_deviceName) && recorder.m_open)
                    {
                        bool found = devices.Exists(p => p.Name.Equals(recorder.m_deviceName));
                        if (recorder.m_openError && found)
                            recorder.m_reopenRequest = true;
                        if (!recorder.m_openError && !found)
                            recorder.m_reopenRequest = true;
                    }
            }
        }
    }

    public static class AudioSynthesizer
    {
        /// <summary>
        /// Builds 16-bit mono PCM at the best PCM rate for the storage codec: leading silence,
        /// speech, zero padding to a 320-byte boundary, trailing silence, and finally conversion to
        /// AudioCodecInfo.StoreMemory.
        /// </summary>
        public static AudioDataInfo GenerateSpeech(string text, int pauseBeforeMs = 0, int pauseAfterMs = 0, string voiceName = null)
        {
            AudioCodecInfo codec = AudioCodecInfo.GetBestPcmCodec(AudioCodecInfo.StoreMemory.SampleRate);
            using (MemoryStream memory = new MemoryStream())
            {
                int frameSize;
                if (pauseBeforeMs > 0)
                {
                    // 16 bytes per millisecond is 16-bit mono at 8000 Hz, for example 250 ms gives
                    // 4000 bytes.
                    frameSize = pauseBeforeMs * 16;
                    memory.Write(new byte[frameSize], 0, frameSize);
                }
                using (System.Speech.Synthesis.SpeechSynthesizer synth = new System.Speech.Synthesis.SpeechSynthesizer())
                {
                    if (!string.IsNullOrWhiteSpace(voiceName))
                    {
                        System.Speech.Synthesis.InstalledVoice voice = synth.GetInstalledVoices().FirstOrDefault(b => b.VoiceInfo.Name == voiceName);
                        if (voice != null)
                            synth.SelectVoice(voice.VoiceInfo.Name);
                    }
                    // 16 bits, one channel, 2-byte blocks and rate × 2 bytes per second, matching
                    // the codec used to wrap the buffer afterwards.
                    synth.SetOutputToAudioStream(memory, new System.Speech.AudioFormat.SpeechAudioFormatInfo(System.Speech.AudioFormat.EncodingFormat.Pcm, codec.SampleRate, 16, 1, codec.SampleRate * 2, 2, new byte[0]));
                    synth.Speak(text);
                }
                //
                frameSize = 4 * 80;
                int remainder = (int)(memory.Length % frameSize);
                if (remainder > 0)
                    memory.Write(new byte[frameSize - remainder], 0, frameSize - remainder);

                if (pauseAfterMs > 0)
                {
                    // Unlike the leading pause, the trailing pause is sized by the codec's own
                    // frame size for the given milliseconds.
                    frameSize = codec.GetFrameSize(pauseAfterMs);
                    memory.Write(new byte[frameSize], 0, frameSize);
                }
                AudioDataInfo info = new AudioDataInfo(codec, memory.ToArray());
                info.ChangeCodec(AudioCodecInfo.StoreMemory);
                return info;
            }
        }
        /// <summary>
        /// Lazily yields enabled voice names sorted by name; the synthesizer stays alive until
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<string> GetAllVoices()
        {
            using (System.Speech.Synthesis.SpeechSynthesizer synth = new System.Speech.Synthesis.SpeechSynthesizer())
                foreach (System.Speech.Synthesis.InstalledVoice voice in from v in synth.GetInstalledVoices() where v.Enabled orderby v.VoiceInfo.Name select v)
                    yield return voice.VoiceInfo.Name;
        }
    }

    /// <summary>
    /// AllowStart starts true and Cancel false; the class carries only these two flags.
    /// </summary>
    public class AudioStartEventArgs : EventArgs
    {
        private bool m_allowStart = true;
        private bool m_cancel;

        public bool AllowStart { get => this.m_allowStart; set => this.m_allowStart = value; }
        public bool Cancel { get => this.m_cancel; set => this.m_cancel = value; }
    }

    /// <summary>
    /// Maps a -100..100 volume to a 0..1 level. Windows 6.0 and later go through the Core Audio
    /// endpoint; earlier versions use the waveform mixer's volume control.
    /// </summary>
    public static class AudioSysVolume
    {
        /// <summary>
        /// Level × 200 − 100, so 0.75 gives 50. The endpoint path rounds and the mixer path
        /// truncates. Returns short.MinValue when no device or control is found.
        /// </summary>
        public static short GetVolume(AudioDeviceInfo device)
        {
            if (Environment.OSVersion.Version >= new Version(6, 0))
            {
                NAudio.CoreAudioApi.MMDevice mmDevice = findMMDevice(device);
                if (mmDevice != null)
                {
                    short volume = (short)Math.Round((mmDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 200d) - 100d);
                    mmDevice.Dispose();
                    return volume;
                }
            }
            else
            {
                NAudio.Mixer.Mixer mixer = findMixer(device);
                if (mixer != null)
                {
                    NAudio.Mixer.UnsignedMixerControl mc = findMixerControl(mixer) as NAudio.Mixer.UnsignedMixerControl;
                    if (mc != null)
                        return (short)((mc.Percent * 200d) - 100d);
                }
            }
            return short.MinValue;
        }
        /// <summary>
        /// Clamps to -100..100, then sets (volume + 100) / 200, so -50 becomes 0.25. Does nothing
        /// if no device or control is found.
        /// </summary>
        public static void SetVolume(AudioDeviceInfo device, short volume)
        {
            if (volume < -100)
                volume = -100;
            if (volume > 100)
                volume = 100;
            if (Environment.OSVersion.Version >= new Version(6, 0))
            {
                NAudio.CoreAudioApi.MMDevice mmDevice = findMMDevice(device);
                if (mmDevice != null)
                {
                    mmDevice.AudioEndpointVolume.MasterVolumeLevelScalar = (volume + 100) / 200f;
                    mmDevice.Dispose();
                }
            }
            else
            {
                NAudio.Mixer.Mixer mixer = findMixer(device);
                if (mixer != null)
                {
                    NAudio.Mixer.UnsignedMixerControl mc = findMixerControl(mixer) as NAudio.Mixer.UnsignedMixerControl;
                    if (mc != null)
                        mc.Percent = (volume + 100) / 200f;
                }
            }
        }

        /// <summary>
        /// An empty GUID selects the default endpoint for the Multimedia role; output devices map
        /// to render and all others to capture. Non-matching enumerated devices are disposed, and
        /// the caller disposes the one returned.
        /// </summary>
        private static NAudio.CoreAudioApi.MMDevice findMMDevice(AudioDeviceInfo device)
        {
            if (device == null)
                return null;
            using (NAudio.CoreAudioApi.MMDeviceEnumerator devices = new NAudio.CoreAudioApi.MMDeviceEnumerator())
            {
                NAudio.CoreAudioApi.DataFlow flow = device.DeviceType == AudioDeviceType.Output ? NAudio.CoreAudioApi.DataFlow.Render : NAudio.CoreAudioApi.DataFlow.Capture;
                Guid id = device.DeviceGuid;
                if (id.Equals(Guid.Empty))
                    return devices.GetDefaultAudioEndpoint(flow, NAudio.CoreAudioApi.Role.Multimedia);
                else
                    foreach (NAudio.CoreAudioApi.MMDevice mmDevice in devices.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active))
                    {
                        id = device.DeviceGuid;
                        if (id.Equals(mmDevice.ID))
                            return mmDevice;
                        mmDevice.Dispose();
                    }
            }
            return null;
        }

        /// <summary>
        /// An empty GUID is replaced by the default recorder or player. The first mixer whose name
        /// is a prefix of the device name is returned, or null.
        /// </summary>
        private static NAudio.Mixer.Mixer findMixer(AudioDeviceInfo device)
        {
            if (device.DeviceGuid.Equals(Guid.Empty))
            {
                if (device.DeviceType == AudioDeviceType.Input)
                    device = AudioDeviceInfo.DefaultRecorder;
                else if (device.DeviceType == AudioDeviceType.Output)
                    device = AudioDeviceInfo.DefaultPlayer;
                if (device == null)
                    return null;
            }
            foreach (NAudio.Mixer.Mixer m in NAudio.Mixer.Mixer.Mixers)
                if (device.Name.StartsWith(m.Name))
                    return m;
            return null;
        }

        /// <summary>
        /// Returns the first Volume control on any active destination line, or null; callers accept
        /// it only if it is an unsigned control.
        /// </summary>
        private static NAudio.Mixer.MixerControl findMixerControl(NAudio.Mixer.Mixer mixer)
        {
            foreach (NAudio.Mixer.MixerLine mixerLine in mixer.Destinations)
                if (mixerLine.IsActive)
                    foreach (NAudio.Mixer.MixerControl control in mixerLine.Controls)
                        if (control.ControlType == NAudio.Mixer.MixerControlType.Volume)
                            return control;
            return null;
        }
    }
}
