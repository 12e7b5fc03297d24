// Stand-in for Managed DirectX's Microsoft.DirectX.DirectSound (Microsoft.DirectX.DirectSound.dll).
// Only the 32-bit (x86) path of GALVETIX.Audio uses it (WaveOutDirectSoundManaged, WaveInDirectSoundManaged,
// AudioDeviceInfo's DirectSound lists). There is no DirectSound here: the device lists are empty, buffers keep
// what is written and capture buffers hold silence; nothing is played or recorded and no notification fires.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.DirectX.DirectSound
{
	public enum WaveFormatTag
	{
		Pcm = 1,
	}

	public enum CooperativeLevel
	{
		Normal = 1,
		Priority = 2,
		WritePrimary = 4,
	}

	[Flags]
	public enum LockFlag
	{
		None = 0,
		FromWriteCursor = 1,
		EntireBuffer = 2,
	}

	[Flags]
	public enum BufferPlayFlags
	{
		Default = 0,
		Looping = 1,
	}

	public struct WaveFormat
	{
		public WaveFormatTag FormatTag { get; set; }
		public short Channels { get; set; }
		public int SamplesPerSecond { get; set; }
		public int AverageBytesPerSecond { get; set; }
		public short BlockAlign { get; set; }
		public short BitsPerSample { get; set; }
	}

	public struct BufferPositionNotify
	{
		public int Offset { get; set; }
		public IntPtr EventNotifyHandle { get; set; }
	}

	public struct BufferStatus
	{
		public bool BufferLost { get; internal set; }
	}

	public struct DeviceInformation
	{
		public Guid DriverGuid { get; internal set; }
		public string Description { get; internal set; }
	}

	/// <summary>Output devices: none without DirectSound.</summary>
	public class DevicesCollection : IEnumerable<DeviceInformation>
	{
		private readonly List<DeviceInformation> m_devices = new List<DeviceInformation>();

		public IEnumerator<DeviceInformation> GetEnumerator() { return m_devices.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>Capture devices: none without DirectSound.</summary>
	public class CaptureDevicesCollection : DevicesCollection
	{
	}

	public class Device : IDisposable
	{
		public Device(Guid guidDev)
		{
		}

		public void SetCooperativeLevel(IntPtr owner, CooperativeLevel level)
		{
		}

		public void Dispose()
		{
		}
	}

	public class Capture : IDisposable
	{
		public Capture(Guid guidDev)
		{
		}

		public void Dispose()
		{
		}
	}

	public class BufferDescription
	{
		public int BufferBytes { get; set; }
		public WaveFormat Format { get; set; }
		public bool ControlPositionNotify { get; set; }
		public bool CanGetCurrentPosition { get; set; }
		public bool GlobalFocus { get; set; }
	}

	public class CaptureBufferDescription
	{
		public int BufferBytes { get; set; }
		public bool WaveMapped { get; set; }
		public WaveFormat Format { get; set; }
	}

	/// <summary>Ring buffer of the given size; what is written stays there.</summary>
	public abstract class SoundBuffer : IDisposable
	{
		protected readonly byte[] m_data;

		protected SoundBuffer(int bufferBytes)
		{
			if (bufferBytes <= 0)
				throw new ArgumentOutOfRangeException("bufferBytes");
			m_data = new byte[bufferBytes];
		}

		protected void Copy(int offset, byte[] source, int count, bool toBuffer)
		{
			for (int i = 0; i < count; i++)
			{
				int pos = (offset + i) % m_data.Length;
				if (toBuffer)
					m_data[pos] = source[i];
				else
					source[i] = m_data[pos];
			}
		}

		public virtual void Dispose()
		{
		}
	}

	public class SecondaryBuffer : SoundBuffer
	{
		private int m_position;

		public SecondaryBuffer(BufferDescription desc, Device parent)
			: base(desc.BufferBytes)
		{
		}

		/// <summary>
		/// Always reports a buffer that is not lost in this stub, so Restore is never needed; real
		/// DirectSound can report a lost buffer, which must then be restored.
		/// </summary>
		public BufferStatus Status { get { return new BufferStatus(); } }

		/// <summary>
		/// Moves only through SetCurrentPosition in this stub, since nothing plays; in DirectSound
		/// the play cursor advances while the buffer plays.
		/// </summary>
		public int PlayPosition { get { return m_position; } }

		public void Restore()
		{
		}

		public void SetCurrentPosition(int newPosition)
		{
			m_position = newPosition % m_data.Length;
		}

		public void Write(int bufferStartingLocation, Array data, LockFlag flags)
		{
			byte[] bytes = data as byte[];
			if (bytes == null)
				throw new ArgumentException("byte[] expected", "data");
			int count = (flags & LockFlag.EntireBuffer) != 0 ? Math.Min(bytes.Length, m_data.Length) : bytes.Length;
			Copy(bufferStartingLocation, bytes, count, true);
		}

		public void Play(int priority, BufferPlayFlags flags)
		{
		}

		public void Stop()
		{
		}
	}

	public class CaptureBuffer : SoundBuffer
	{
		public CaptureBuffer(CaptureBufferDescription desc, Capture parent)
			: base(desc.BufferBytes)
		{
		}

		public void Read(int bufferStartingLocation, Stream data, int numberOfBytesToRead, LockFlag flags)
		{
			byte[] bytes = new byte[numberOfBytesToRead];
			Copy(bufferStartingLocation, bytes, numberOfBytesToRead, false);
			data.Write(bytes, 0, bytes.Length);
		}

		public void Start(bool looping)
		{
		}

		public void Stop()
		{
		}
	}

	/// <summary>Keeps the notification positions; nothing plays, so no event is signalled.</summary>
	public class Notify : IDisposable
	{
		private BufferPositionNotify[] m_positions = new BufferPositionNotify[0];

		public Notify(SecondaryBuffer buffer)
		{
		}

		public Notify(CaptureBuffer buffer)
		{
		}

		public void SetNotificationPositions(BufferPositionNotify[] positionNotify)
		{
			m_positions = (BufferPositionNotify[])positionNotify.Clone();
		}

		public void Dispose()
		{
		}
	}
}
