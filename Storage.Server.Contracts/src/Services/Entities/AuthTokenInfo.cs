/*
 * Groups an access token with a user and a device in one object.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Services.Entities
{
    public sealed class AuthTokenInfo
    {
        public AccessToken Token { get; set; }

        public User User { get; set; }

        public Device Device { get; set; }
    }
}
