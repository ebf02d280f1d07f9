/*
 * Describes a session by token, device, start time and absolute expiry, and defines an exception
 * whose message reports that the concurrent session limit is reached.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth
{
    public sealed class ConnectionDetails
    {
        public AccessToken? Token { get; set; }

        public Device? Device { get; set; }

        public DateTime? StartedAt { get; set; }

        public DateTime? AbsoluteExpiresAt { get; set; }
    }

    public sealed class MaximumSessionCountReachedException : Exception
    {
        public MaximumSessionCountReachedException()
            : base("Maximum concurrent sessions reached") { }
    }
}
