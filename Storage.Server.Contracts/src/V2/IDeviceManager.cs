/*
 * Declares getting or creating a device by id or by login credentials and user id, activating a
 * device, and updating a user's push id.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Auth;

namespace Storage.Server.Contracts.V2
{
    public interface IDeviceManager
    {
        Device GetOrAddDevice(string deviceId);
        void ActivateDevice(DeactivateRequest device);
        Device GetOrAddDevice(ILoginCredentials credentials, long userId);
        void UpdatePushId(User user, string deviceId, string pushId);
    }
}
