// Stand-in for NAudio.CoreAudioApi.MMDevice and AudioEndpointVolume: one WAV-file endpoint (ID is a Guid, EndpointID
// the endpoint id string, as in the vendor's NAudio build); the volume is kept per endpoint in this process.
using System;

namespace NAudio.CoreAudioApi
{
	/// <summary>
	/// An audio endpoint.
	/// </summary>
	public class MMDevice : IDisposable
	{
		private readonly Endpoint m_endpoint;

		internal MMDevice(Endpoint endpoint)
		{
			m_endpoint = endpoint;
		}

		/// <summary>
		/// Id of the endpoint as a Guid (the same for the same file name and direction).
		/// </summary>
		public Guid ID => m_endpoint.Id;

		/// <summary>
		/// Endpoint id string, as MMDeviceEnumerator.GetDevice takes it.
		/// </summary>
		public string EndpointID => m_endpoint.EndpointId;

		/// <summary>
		/// Name of the endpoint: its file name without the extension.
		/// </summary>
		public string FriendlyName => m_endpoint.Name;

		/// <summary>
		/// A new audio client on this endpoint.
		/// </summary>
		public AudioClient AudioClient => new AudioClient(m_endpoint);

		public AudioEndpointVolume AudioEndpointVolume => new AudioEndpointVolume(m_endpoint.EndpointId);

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Master volume of an endpoint.
	/// </summary>
	public class AudioEndpointVolume : IDisposable
	{
		private readonly string m_endpointId;

		internal AudioEndpointVolume(string endpointId)
		{
			m_endpointId = endpointId;
		}

		/// <summary>
		/// Master volume 0..1 (values outside are clamped); scales what the endpoint plays or records.
		/// </summary>
		public float MasterVolumeLevelScalar
		{
			get => Endpoints.GetVolume(m_endpointId);
			set => Endpoints.SetVolume(m_endpointId, value);
		}

		public void Dispose()
		{
		}
	}
}
