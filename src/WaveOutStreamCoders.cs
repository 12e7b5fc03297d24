namespace GALVETIX.Audio.WaveOut
{
    using global::GALVETIX.Audio;
    using StreamCoders.Wave;
    using System;

    using Buffer = Microsoft.DirectX.DirectSound.SecondaryBuffer;

    /* ******************************************************************** */
    internal class
    WaveOutStreamCoders : WaveOutput, IWaveOut, IDisposable
    {
        /// <summary>
        /// Plays 16-bit stereo on a device opened at the rate given to Init. PlaySamples converts
        /// any other input rate to it.
        /// </summary>
        private Int32 m_sampleRate = 8000;
        private AudioConverter m_resampler = null;
        private Boolean m_disposed = false;
        private String m_playerName = String.Empty;

        /* ******************************************************************** */
        public
        WaveOutStreamCoders()
        {
            this.m_resampler = new AudioConverter();
        }

        /* ******************************************************************** */
        protected override void
        Dispose(Boolean disposing)
        {
            // The finalizer path does nothing; the base and the resampler are released only
            // through Dispose(true).
            if(!disposing)
                return;

            if(this.m_disposed)
                return;

            // Set before cleanup so repeated calls never run it twice.
            this.m_disposed = true;

            try
            {
                base.Dispose(disposing);
            }
            catch(System.Threading.ThreadAbortException)
            {
                try
                {
                    // Cancels a pending thread abort from base disposal so the resampler is still
                    // released.
                    if((System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
                    {
                        System.Threading.Thread.ResetAbort();
                        AudioLogger.WriteLog(AudioLogSeverity.Warning, String.Format("WaveOutStreamCoders: Thread [{0}] ResetAbort", System.Threading.Thread.CurrentThread.ManagedThreadId));
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            if(this.m_resampler != null)
            {
                try
                {
                    this.m_resampler.Dispose();
                }
                catch
                {
                }

                this.m_resampler = null;
            }
        }

        /* ******************************************************************** */
        public void
        Init(Int32 sampleRate, String deviceName)
        {
            this.m_sampleRate = sampleRate;
            this.m_playerName = deviceName;

            this.Channels = 2;
            this.BitsPerSample = 16;
            // The device runs at the Init rate, so input already at that rate is queued
            // unconverted.
            this.SampleRate = this.m_sampleRate;

            if(!(bool)(this.Init()))
                throw new Exception("Cannot initialize Player: " + (deviceName == String.Empty ? "(Default)" : deviceName));

            Boolean status;

            if(!String.IsNullOrEmpty(deviceName))
            {
                AudioDeviceInfo info = AudioDeviceInfo.FindPlayer(deviceName);

                if(info == null)
                    throw new Exception(String.Format("Player '{0}' not found", deviceName));

                StreamCoders.Devices.AudioDeviceInfo deviceInfo = this.FindDeviceByIndex((UInt32)info.DeviceId);

                if(deviceInfo == null)
                    throw new Exception(String.Format("Player '{0}' not found", deviceName));

                status = (bool)(this.OpenDevice(deviceInfo));
            }
            else
                status = (bool)(this.OpenDevice());

            if(!status)
                throw new Exception("Cannot open Player: " + (deviceName == String.Empty ? "(Default)" : deviceName));
        }

        /* ******************************************************************** */
        public void
        Open()
        {
            // Drops queued buffers and resets the device so new playback does not follow stale
            // audio.
            this.UnprepareBuffers();
            this.ResetDevice();
        }

        /* ******************************************************************** */
        public void
        Close()
        {
            this.UnprepareBuffers();
        }

        /// <summary>
        /// True once the device position has moved off zero.
        /// </summary>
        public Boolean
        IsDataPlayed => this.CurrentSampleOffset != 0;

        public Int32
        OutSampleRate => this.m_sampleRate;

        /* ******************************************************************** */
        public void
        PlaySamples(Int32 sampleRate, Byte[] data)
        {
            if(data == null || data.Length == 0)
                return;

            if(sampleRate != this.m_sampleRate)
            {
                // Input is taken as two-channel, matching the stereo device.
                data = this.m_resampler.Resample(sampleRate, this.m_sampleRate, 2, data);

                // A failed resample drops the whole block after logging, so nothing is queued.
                if(data == null || data.Length == 0)
                {
                    AudioLogger.WriteLog(AudioLogSeverity.Error, "Player '" + this.m_playerName + "' resample error");
                    return;
                }
            }
            this.Enqueue(data);
        }

    }
}
