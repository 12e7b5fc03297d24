// Stand-in for NAudio.CoreAudioApi.MMDeviceEnumerator and MMDeviceCollection: lists the WAV-file endpoints under
// AUDIO_STANDIN_DIR and tells registered IMMNotificationClients when files are added or removed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
	/// <summary>
	/// Enumerates audio endpoints.
	/// </summary>
	public class MMDeviceEnumerator : IDisposable
	{
		/// <summary>
		/// HRESULT of Windows for an element not found.
		/// </summary>
		private const int E_NOTFOUND = unchecked((int)0x80070490);

		/// <summary>
		/// Active endpoints of a direction (DataFlow.All: both).
		/// </summary>
		public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
		{
			List<MMDevice> devices = new List<MMDevice>();
			if ((dwStateMask & DeviceState.Active) != 0)
			{
				foreach (Endpoint endpoint in Endpoints.List(dataFlow))
				{
					devices.Add(new MMDevice(endpoint));
				}
			}
			return new MMDeviceCollection(devices);
		}

		/// <summary>
		/// The default endpoint of a direction (the first name in ordinal order), or null when there is none.
		/// </summary>
		public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
		{
			if (dataFlow == DataFlow.All)
			{
				throw new ArgumentException("Default endpoint needs Render or Capture", nameof(dataFlow));
			}
			Endpoint endpoint = Endpoints.Default(dataFlow);
			return endpoint == null ? null : new MMDevice(endpoint);
		}

		/// <summary>
		/// The endpoint with this endpoint id (MMDevice.EndpointID).
		/// </summary>
		public MMDevice GetDevice(string id)
		{
			Endpoint endpoint = Endpoints.Find(id);
			if (endpoint == null)
			{
				throw new COMException("Endpoint '" + id + "' not found", E_NOTFOUND);
			}
			return new MMDevice(endpoint);
		}

		public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
		{
			Endpoints.Register(client);
			return 0;
		}

		public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
		{
			Endpoints.Unregister(client);
			return 0;
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Endpoints found by MMDeviceEnumerator.EnumerateAudioEndPoints.
	/// </summary>
	public class MMDeviceCollection : IEnumerable<MMDevice>
	{
		private readonly List<MMDevice> m_devices;

		internal MMDeviceCollection(List<MMDevice> devices)
		{
			m_devices = devices;
		}

		public IEnumerator<MMDevice> GetEnumerator()
		{
			return m_devices.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
