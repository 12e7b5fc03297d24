// Stand-in for NAudio.CoreAudioApi (WASAPI) enums and PropertyKey, as the vendor's NAudio build had them.
using System;

namespace NAudio.CoreAudioApi
{
	/// <summary>
	/// Direction of an audio endpoint.
	/// </summary>
	public enum DataFlow
	{
		Render,
		Capture,
		All
	}

	/// <summary>
	/// Role of the default endpoint.
	/// </summary>
	public enum Role
	{
		Console,
		Multimedia,
		Communications
	}

	/// <summary>
	/// State of an endpoint (a mask in enumerations).
	/// </summary>
	[Flags]
	public enum DeviceState
	{
		Active = 0x00000001,
		Disabled = 0x00000002,
		NotPresent = 0x00000004,
		Unplugged = 0x00000008,
		All = 0x0000000F
	}

	/// <summary>
	/// Share mode of an audio client.
	/// </summary>
	public enum AudioClientShareMode
	{
		Shared,
		Exclusive
	}

	/// <summary>
	/// Stream flags of an audio client.
	/// </summary>
	[Flags]
	public enum AudioClientStreamFlags
	{
		None = 0x0,
		CrossProcess = 0x00010000,
		Loopback = 0x00020000,
		EventCallback = 0x00040000,
		NoPersist = 0x00080000
	}

	/// <summary>
	/// Flags of a capture or render buffer.
	/// </summary>
	[Flags]
	public enum AudioClientBufferFlags
	{
		None = 0x0,
		DataDiscontinuity = 0x1,
		Silent = 0x2,
		TimestampError = 0x4
	}

	/// <summary>
	/// Key of an endpoint property.
	/// </summary>
	public struct PropertyKey
	{
		public Guid formatId;
		public int propertyId;

		public PropertyKey(Guid formatId, int propertyId)
		{
			this.formatId = formatId;
			this.propertyId = propertyId;
		}
	}
}
