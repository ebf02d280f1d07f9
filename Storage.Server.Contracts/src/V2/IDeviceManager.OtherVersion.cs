/*
 * Device contract: the two GetOrAddDevice overloads take a device id alone, or credentials with a
 * user id; ActivateDevice takes a DeactivateRequest.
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
