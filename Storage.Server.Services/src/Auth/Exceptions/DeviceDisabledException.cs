using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// The device is disabled, so signing in from it is refused.
/// </summary>
public sealed class DeviceDisabledException : Exception
{
    public DeviceDisabledException(Device device) : base($"Device \"{device?.DeviceUid}\" is disabled")
    {
        Device = device;
    }

    /// <summary>
    /// The disabled device.
    /// </summary>
    public Device Device { get; }
}
