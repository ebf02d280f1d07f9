using System;

namespace Storage.Server.Contracts.Services.Entities
{
    /// <summary>
    /// Interface wraps access token
    /// </summary>
    public interface IJsonWebTokenTuple
    {
        /// <summary>
        /// Json Web Token;
        /// </summary>
        /// <returns></returns>
        string Jwt { get; }

        /// <summary>
        /// Expiry time of Jwt in UTC. Compare it only with UTC clocks.
        /// </summary>
        DateTime ExpiresAsUtc { get; }
    }
}
