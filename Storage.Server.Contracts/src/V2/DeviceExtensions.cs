using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.V2;

/// <summary>
/// Helpers that turn a stored device into the requests the device manager takes.
/// </summary>
public static class DeviceExtensions
{
    /// <summary>
    /// The status-change request for this device: its id, its uid (DeviceId) and its push token (PushId).
    /// </summary>
    public static DeactivateRequest GetDeactivateRequest(this Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return new DeactivateRequest
        {
            Id = device.Id,
            DeviceId = device.DeviceUid,
            PushId = device.DevicePushToken,
            Status = device.Status
        };
    }
}
