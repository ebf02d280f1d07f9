using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// The access token exists but may not be used (revoked, replaced, wrong refresh token).
/// </summary>
public sealed class InvalidTokenException : Exception
{
    public InvalidTokenException(string message) : base(message)
    {
    }

    public InvalidTokenException(AccessTokenStatus status, string token) : base($"Token \"{token}\" is not valid, status {status}")
    {
        Status = status;
        Token = token;
    }

    /// <summary>
    /// Status of the rejected token, when it was found.
    /// </summary>
    public AccessTokenStatus? Status { get; }

    /// <summary>
    /// The rejected token.
    /// </summary>
    public string Token { get; }
}
