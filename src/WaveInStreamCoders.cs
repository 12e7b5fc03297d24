namespace GALVETIX.Audio.WaveIn
{
    using global::GALVETIX.Audio;
    using StreamCoders.Wave;
    using System;
    using GALVETIX.Audio.Filters;
    using Buffer = Microsoft.DirectX.DirectSound.CaptureBuffer;

    /* ******************************************************************** */
    internal class
    WaveInStreamCoders : WaveInput, IWaveIn, IDisposable
    {
        /// <summary>
        /// Captures 16-bit mono at AudioConfig.RecordSampleRate and resamples to the rate given to
        /// Init.
        /// </summary>
        private Int32 m_sampleRate = 8000;
        private AudioConverter m_resampler = null;
        private Boolean m_disposed = false;
        private String m_recorderName = String.Empty;
        private IAudioFilter m_filter = null;

        /* ******************************************************************** */
        public
        WaveInStreamCoders()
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

            // Set before cleanup so repeated calls, or a call after a partial failure, never run
            // it twice.
            this.m_disposed = true;

            try
            {
                base.Dispose(disposing);
            }
            catch(System.Threading.ThreadAbortException)
            {
                try
                {
                    // A thread abort raised in base disposal is cancelled, but only when one is
                    // pending, so the resampler is still released. Without ResetAbort the runtime
                    // rethrows the abort at the end of the catch.
                    if((System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested) != 0)
                    {
                        System.Threading.Thread.ResetAbort();
                        AudioLogger.WriteLog(AudioLogSeverity.Warning, String.Format("WaveInStreamCoders: Thread [{0}] ResetAbort", System.Threading.Thread.CurrentThread.ManagedThreadId));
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
            this.m_recorderName = deviceName;

            this.BitsPerSample = 16;
            this.Channels = 1;
            this.SampleRate = AudioConfig.RecordSampleRate;
            // Bytes for one frame of 16-bit mono, e.g. 16000 Hz and 20 ms give 16000*2*20/1000 =
            // 640.
            this.TransferBufferSize = this.SampleRate * 2 * AudioConfig.FrameSizeMs / 1000;

            // Base Init must succeed before any device is opened.
            if(!this.Init())
                throw new Exception("Cannot initialize Recorder: " + (deviceName == String.Empty ? "(Default)" : deviceName));

            Boolean status;
            // A name is mapped to an id via AudioDeviceInfo, then the id to the capture library's
            // device. A null or empty name opens the default device.
            if(!String.IsNullOrEmpty(deviceName))
            {
                AudioDeviceInfo info = AudioDeviceInfo.FindRecorder(deviceName);

                if(info == null)
                    throw new Exception(string.Format("Recorder '{0}' not found", deviceName));

                StreamCoders.Devices.AudioDeviceInfo deviceInfo = this.FindDeviceByIndex((UInt32)info.DeviceId);

                if(deviceInfo == null)
                    throw new Exception(string.Format("Recorder '{0}' not found", deviceName));

                status = this.OpenDevice(deviceInfo);
            }
            else
                status = this.OpenDevice();

            if(!status)
                throw new Exception("Cannot open Recorder: " + (deviceName == String.Empty ? "(Default)" : deviceName));
        }

        /* ******************************************************************** */
        public void
        Open()
        {
            this.ClearBuffers();
            this.Start();
        }

        /* ******************************************************************** */
        public void
        Close()
        {
            this.Stop();
            this.ClearBuffers();
        }

        public Int32
        OutSampleRate => this.m_sampleRate;

        /* ******************************************************************** */
        public Byte[]
        GetSamples()
        {
            Byte[] data = base.GetNextSamples().Buffer.Array;

            if(data == null || data.Length == 0)
                return data;

            // Filters in place at the capture rate, before any resampling.
            if(this.m_filter != null)
                this.m_filter.Filter(this.SampleRate, data);

            // One channel matches the mono capture format set in Init.
            if(this.m_sampleRate != base.SampleRate)
            {
                data = this.m_resampler.Resample(this.SampleRate, this.m_sampleRate, 1, data);

                // A failed resample is logged, and null is still returned to the caller.
                if(data == null)
                    AudioLogger.WriteLog(AudioLogSeverity.Error, "Recorder '" + this.m_recorderName + "' resample error");
            }
            return data;
        }

        /* ******************************************************************** */
        public IAudioFilter
        Filter
        {
            get => this.m_filter;
            set => this.m_filter = value;
        }

        Boolean
        IWaveIn.SamplesAvailable => base.SamplesAvailable;
    }
}
