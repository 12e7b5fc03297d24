// Stand-in for NAudio.CoreAudioApi.AudioClient, AudioCaptureClient and AudioRenderClient (WASAPI streams) as the vendor's
// NAudio build exposed them (GetFormat(rate, channels), SetEventHandle(EventWaitHandle)). A capture client delivers
// its WAV file's samples in real time, 10 ms packets, the event signalled per packet, silent packets after the end and
// from the start again after Reset; a render client writes what is played into its WAV file every 10 ms.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
	/// <summary>
	/// An audio stream on one endpoint.
	/// </summary>
	public class AudioClient : IDisposable
	{
		/// <summary>
		/// Device period: 10 ms in 100-ns units.
		/// </summary>
		private const long PERIOD_TICKS = 100000;

		/// <summary>
		/// Least buffer of a render stream (30 ms) and of a capture stream (1 s), in 100-ns units.
		/// </summary>
		private const long MIN_RENDER_BUFFER_TICKS = 300000;
		private const long MIN_CAPTURE_BUFFER_TICKS = 10000000;

		/// <summary>
		/// How far the device clock may fall behind before it gives up catching up (200 ms).
		/// </summary>
		private const long MAX_LAG_TICKS = 2000000;

		private readonly Endpoint m_endpoint;
		private readonly object m_lock = new object();

		private WaveFormat m_format = null;
		private int m_frameSize;
		private int m_periodFrames;
		private int m_bufferFrames;
		private AudioClientStreamFlags m_streamFlags;
		private EventWaitHandle m_event = null;

		private IntPtr m_buffer = IntPtr.Zero;

		private Thread m_thread = null;
		private int m_generation = 0;
		private bool m_running = false;
		private bool m_disposed = false;

		// capture: the file's samples, the read position and the packets waiting for the caller
		private byte[] m_source = null;
		private int m_sourcePosition = 0;
		private readonly Queue<Packet> m_packets = new Queue<Packet>();
		private int m_queuedFrames = 0;

		// render: what the caller released and the device has not yet played
		private readonly List<byte[]> m_pending = new List<byte[]>();
		private int m_padding = 0;
		private int m_requestedFrames = 0;

		private sealed class Packet
		{
			internal byte[] Data;
			internal int Frames;
			internal AudioClientBufferFlags Flags;
		}

		internal AudioClient(Endpoint endpoint)
		{
			m_endpoint = endpoint;
		}

		~AudioClient()
		{
			freeBuffer();
		}

		/// <summary>
		/// The format the endpoint runs at (16-bit PCM).
		/// </summary>
		public WaveFormat MixFormat => m_endpoint.GetDeviceFormat();

		/// <summary>
		/// The format to initialize the stream with for a wanted rate and channel count: in shared mode the endpoint
		/// runs at its own format, so this is the endpoint's format; rate conversion is the caller's job.
		/// </summary>
		public WaveFormat GetFormat(int sampleRate, int channels)
		{
			return m_endpoint.GetDeviceFormat();
		}

		/// <summary>
		/// Initializes the stream. The format must be the endpoint's (GetFormat). A render stream starts its file anew.
		/// </summary>
		public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration, long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
		{
			if (waveFormat == null)
			{
				throw new ArgumentNullException(nameof(waveFormat));
			}
			lock (m_lock)
			{
				checkNotDisposed();
				if (m_format != null)
				{
					throw new InvalidOperationException("Audio client already initialized");
				}
				WaveFormat device = m_endpoint.GetDeviceFormat();
				if (waveFormat.Encoding != WaveFormatEncoding.Pcm || waveFormat.BitsPerSample != 16
					|| waveFormat.SampleRate != device.SampleRate || waveFormat.Channels != device.Channels)
				{
					throw new ArgumentException("Unsupported format " + waveFormat + " (endpoint '" + m_endpoint.Name + "' runs at " + device + ")", nameof(waveFormat));
				}

				m_frameSize = device.BlockAlign;
				m_periodFrames = (int)(device.SampleRate * PERIOD_TICKS / 10000000);
				long minBuffer = m_endpoint.Flow == DataFlow.Capture ? MIN_CAPTURE_BUFFER_TICKS : MIN_RENDER_BUFFER_TICKS;
				m_bufferFrames = (int)(device.SampleRate * Math.Max(bufferDuration, minBuffer) / 10000000);

				if (m_endpoint.Flow == DataFlow.Capture)
				{
					m_source = m_endpoint.ReadCaptureSamples();
				}
				else
				{
					m_endpoint.StartRenderFile(device);
				}

				m_buffer = Marshal.AllocHGlobal((m_bufferFrames + m_periodFrames) * m_frameSize);
				m_streamFlags = streamFlags;
				m_format = device;
			}
		}

		/// <summary>
		/// Size of the stream's buffer in frames.
		/// </summary>
		public int BufferSize
		{
			get
			{
				checkInitialized();
				return m_bufferFrames;
			}
		}

		/// <summary>
		/// Frames in the buffer: render, released and not yet played; capture, recorded and not yet read.
		/// </summary>
		public int CurrentPadding
		{
			get
			{
				lock (m_lock)
				{
					checkInitialized();
					return m_endpoint.Flow == DataFlow.Capture ? m_queuedFrames : m_padding;
				}
			}
		}

		/// <summary>
		/// The event set each time a buffer is ready (the stream must be initialized with EventCallback).
		/// </summary>
		public void SetEventHandle(EventWaitHandle eventWaitHandle)
		{
			lock (m_lock)
			{
				checkInitialized();
				if ((m_streamFlags & AudioClientStreamFlags.EventCallback) == 0)
				{
					throw new InvalidOperationException("Audio client not initialized with EventCallback");
				}
				m_event = eventWaitHandle;
			}
		}

		public AudioCaptureClient AudioCaptureClient
		{
			get
			{
				checkInitialized();
				if (m_endpoint.Flow != DataFlow.Capture)
				{
					throw new InvalidOperationException("Not a capture endpoint");
				}
				return new AudioCaptureClient(this);
			}
		}

		public AudioRenderClient AudioRenderClient
		{
			get
			{
				checkInitialized();
				if (m_endpoint.Flow != DataFlow.Render)
				{
					throw new InvalidOperationException("Not a render endpoint");
				}
				return new AudioRenderClient(this);
			}
		}

		/// <summary>
		/// Starts the device clock: every 10 ms a capture packet is made or the render buffer played, then the event set.
		/// </summary>
		public void Start()
		{
			lock (m_lock)
			{
				checkInitialized();
				if (m_running)
				{
					throw new InvalidOperationException("Audio client not stopped");
				}
				m_running = true;
				int generation = ++m_generation;
				m_thread = new Thread(() => run(generation));
				m_thread.IsBackground = true;
				m_thread.Priority = ThreadPriority.AboveNormal;
				m_thread.Name = "Stand-in endpoint " + m_endpoint.Name;
				m_thread.Start();
			}
		}

		/// <summary>
		/// Stops the device clock; buffered data stays until Reset.
		/// </summary>
		public void Stop()
		{
			Thread thread;
			lock (m_lock)
			{
				checkInitialized();
				m_running = false;
				m_generation++;
				thread = m_thread;
				m_thread = null;
			}
			if (thread != null && thread != Thread.CurrentThread)
			{
				thread.Join(1000);
			}
		}

		/// <summary>
		/// Drops buffered data; a capture stream starts its file from the beginning again.
		/// </summary>
		public void Reset()
		{
			lock (m_lock)
			{
				checkInitialized();
				if (m_running)
				{
					throw new InvalidOperationException("Audio client not stopped");
				}
				m_packets.Clear();
				m_queuedFrames = 0;
				m_sourcePosition = 0;
				m_pending.Clear();
				m_padding = 0;
				m_requestedFrames = 0;
			}
		}

		public void Dispose()
		{
			lock (m_lock)
			{
				if (m_disposed)
				{
					return;
				}
				m_disposed = true;
				m_running = false;
				m_generation++;
				m_thread = null;
				m_event = null;
				freeBuffer();
			}
			GC.SuppressFinalize(this);
		}

		//----------------------------------------------------------
		// capture

		internal int GetNextPacketSize()
		{
			lock (m_lock)
			{
				checkInitialized();
				return m_packets.Count > 0 ? m_packets.Peek().Frames : 0;
			}
		}

		internal IntPtr GetCaptureBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags)
		{
			lock (m_lock)
			{
				checkInitialized();
				if (m_packets.Count == 0)
				{
					numFramesToRead = 0;
					bufferFlags = AudioClientBufferFlags.None;
					return m_buffer;
				}
				Packet packet = m_packets.Peek();
				Marshal.Copy(packet.Data, 0, m_buffer, packet.Data.Length);
				numFramesToRead = packet.Frames;
				bufferFlags = packet.Flags;
				return m_buffer;
			}
		}

		internal void ReleaseCaptureBuffer(int numFramesRead)
		{
			lock (m_lock)
			{
				checkInitialized();
				if (numFramesRead == 0 || m_packets.Count == 0)
				{
					return;
				}
				if (numFramesRead != m_packets.Peek().Frames)
				{
					throw new ArgumentException("A packet is released whole or not at all", nameof(numFramesRead));
				}
				m_queuedFrames -= m_packets.Dequeue().Frames;
			}
		}

		/// <summary>
		/// Makes the next 10 ms packet from the file (silent after its end), scaled by the endpoint volume.
		/// A full buffer loses its oldest packet, and the next one says so.
		/// </summary>
		private void capturePeriod()
		{
			lock (m_lock)
			{
				Packet packet = new Packet();
				packet.Frames = m_periodFrames;
				packet.Data = new byte[m_periodFrames * m_frameSize];
				int count = Math.Max(0, Math.Min(packet.Data.Length, m_source.Length - m_sourcePosition));
				if (count > 0)
				{
					Buffer.BlockCopy(m_source, m_sourcePosition, packet.Data, 0, count);
					m_sourcePosition += count;
					Endpoints.ApplyVolume(m_endpoint.EndpointId, packet.Data, count);
				}
				else
				{
					packet.Flags = AudioClientBufferFlags.Silent;
				}
				m_packets.Enqueue(packet);
				m_queuedFrames += packet.Frames;
				while (m_queuedFrames > m_bufferFrames && m_packets.Count > 1)
				{
					m_queuedFrames -= m_packets.Dequeue().Frames;
					m_packets.Peek().Flags |= AudioClientBufferFlags.DataDiscontinuity;
				}
			}
		}

		//----------------------------------------------------------
		// render

		internal IntPtr GetRenderBuffer(int numFramesRequested)
		{
			lock (m_lock)
			{
				checkInitialized();
				if (numFramesRequested < 0 || numFramesRequested > m_bufferFrames - m_padding)
				{
					throw new InvalidOperationException("Buffer too large: " + numFramesRequested + " frames requested, " + (m_bufferFrames - m_padding) + " free");
				}
				m_requestedFrames = numFramesRequested;
				return m_buffer;
			}
		}

		internal void ReleaseRenderBuffer(int numFramesWritten, AudioClientBufferFlags bufferFlags)
		{
			lock (m_lock)
			{
				checkInitialized();
				if (numFramesWritten < 0 || numFramesWritten > m_requestedFrames)
				{
					throw new ArgumentException("More frames released than requested", nameof(numFramesWritten));
				}
				byte[] data = new byte[numFramesWritten * m_frameSize];
				if ((bufferFlags & AudioClientBufferFlags.Silent) == 0)
				{
					Marshal.Copy(m_buffer, data, 0, data.Length);
				}
				if (data.Length > 0)
				{
					m_pending.Add(data);
				}
				m_padding += numFramesWritten;
				m_requestedFrames = 0;
			}
		}

		/// <summary>
		/// Plays what is buffered: scaled by the endpoint volume, appended to the render file.
		/// </summary>
		private void renderPeriod()
		{
			byte[] played;
			lock (m_lock)
			{
				if (m_pending.Count == 0)
				{
					return;
				}
				played = new byte[m_padding * m_frameSize];
				int offset = 0;
				foreach (byte[] chunk in m_pending)
				{
					Buffer.BlockCopy(chunk, 0, played, offset, chunk.Length);
					offset += chunk.Length;
				}
				m_pending.Clear();
				m_padding = 0;
			}
			Endpoints.ApplyVolume(m_endpoint.EndpointId, played, played.Length);
			m_endpoint.AppendRenderSamples(m_format, played, played.Length);
		}

		//----------------------------------------------------------

		/// <summary>
		/// The device clock: one period every 10 ms (catching up after short delays), the event set after each.
		/// </summary>
		private void run(int generation)
		{
			Stopwatch clock = Stopwatch.StartNew();
			long periods = 0;
			try
			{
				while (Volatile.Read(ref m_generation) == generation)
				{
					long elapsed = clock.Elapsed.Ticks;
					long due = (periods + 1) * PERIOD_TICKS;
					if (elapsed < due)
					{
						Thread.Sleep(1);
						continue;
					}
					if (elapsed - due > MAX_LAG_TICKS)
					{
						periods = elapsed / PERIOD_TICKS - 1;
					}
					periods++;

					if (m_endpoint.Flow == DataFlow.Capture)
					{
						capturePeriod();
					}
					else
					{
						renderPeriod();
					}

					EventWaitHandle ev;
					lock (m_lock)
					{
						if (m_generation != generation)
						{
							break;
						}
						ev = m_event;
					}
					if (ev != null)
					{
						ev.Set();
					}
				}
			}
			catch (ObjectDisposedException)
			{
				// the caller's event is gone: nobody listens any more
			}
			lock (m_lock)
			{
				if (m_generation == generation)
				{
					m_running = false;
					m_thread = null;
				}
			}
		}

		private void checkInitialized()
		{
			checkNotDisposed();
			if (m_format == null)
			{
				throw new InvalidOperationException("Audio client not initialized");
			}
		}

		private void checkNotDisposed()
		{
			if (m_disposed)
			{
				throw new ObjectDisposedException(nameof(AudioClient));
			}
		}

		private void freeBuffer()
		{
			IntPtr buffer = m_buffer;
			m_buffer = IntPtr.Zero;
			if (buffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(buffer);
			}
		}
	}

	/// <summary>
	/// Reads the packets of a capture stream.
	/// </summary>
	public class AudioCaptureClient
	{
		private readonly AudioClient m_client;

		internal AudioCaptureClient(AudioClient client)
		{
			m_client = client;
		}

		/// <summary>
		/// Frames in the next packet, 0 when none waits.
		/// </summary>
		public int GetNextPacketSize()
		{
			return m_client.GetNextPacketSize();
		}

		/// <summary>
		/// The next packet: pointer to its samples, its frames and flags (Silent: the samples are to be taken as zeros).
		/// </summary>
		public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags)
		{
			return m_client.GetCaptureBuffer(out numFramesToRead, out bufferFlags);
		}

		public void ReleaseBuffer(int numFramesRead)
		{
			m_client.ReleaseCaptureBuffer(numFramesRead);
		}
	}

	/// <summary>
	/// Writes the buffers of a render stream.
	/// </summary>
	public class AudioRenderClient
	{
		private readonly AudioClient m_client;

		internal AudioRenderClient(AudioClient client)
		{
			m_client = client;
		}

		/// <summary>
		/// Pointer to room for the frames to write; no more than BufferSize - CurrentPadding.
		/// </summary>
		public IntPtr GetBuffer(int numFramesRequested)
		{
			return m_client.GetRenderBuffer(numFramesRequested);
		}

		public void ReleaseBuffer(int numFramesWritten, AudioClientBufferFlags bufferFlags)
		{
			m_client.ReleaseRenderBuffer(numFramesWritten, bufferFlags);
		}
	}
}
