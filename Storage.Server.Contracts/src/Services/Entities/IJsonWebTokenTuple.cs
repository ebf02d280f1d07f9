/*
 * A read-only token string paired with its expiry time in UTC.
 */
using System;

namespace Storage.Server.Contracts.Services.Entities
{
    public interface IJsonWebTokenTuple
    {
        String Jwt { get; }
        DateTime ExpiresAsUtc { get; }
    }
}
