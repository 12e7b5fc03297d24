// Stand-in for NAudio.CoreAudioApi.Interfaces.IMMNotificationClient (endpoint notifications; the vendor's build returns int).
using System;

namespace NAudio.CoreAudioApi.Interfaces
{
	/// <summary>
	/// Receives endpoint notifications registered with MMDeviceEnumerator.RegisterEndpointNotificationCallback.
	/// </summary>
	public interface IMMNotificationClient
	{
		int OnDeviceStateChanged(string deviceId, int newState);

		int OnDeviceAdded(string pwstrDeviceId);

		int OnDeviceRemoved(string deviceId);

		int OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);

		int OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
	}
}
