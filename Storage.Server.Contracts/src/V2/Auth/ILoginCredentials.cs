/*
 * Mutable login input: identity with three password forms, device and push ids, application
 * details, client ip and an ApiContext.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.V2.Auth
{
    public interface ILoginCredentials
    {
        string LoginAs { get; set; }
        string Login { get; set; }
        string LoginLdap { get; set; }
        string Password { get; set; }
        string PasswordHash { get; set; }
        string CryptedPassword { get; set; }

        string DeviceId { get; set; }
        string DeviceDescription { get; set; }
        /// <summary>
        /// Nullable, so an absent user id can be told apart from 0.
        /// </summary>
        long? UserId { get; set; }

        string PushId { get; set; }
        string VoipId { get; set; }

        string OsVersion { get; set; }
        string ApplicationVersion { get; set; }
        string ApplicationStyle { get; set; }
        string ApplicationType { get; set; }

        string Ip { get; set; }
        string SystemName { get; set; }

        string CustomerCode { get; set; }
        ApiContext ApiContext { get; set; }
        /// <summary>
        /// Also nullable, so null means no action type was given.
        /// </summary>
        int? UserActionType { get; set; }
    }
}
