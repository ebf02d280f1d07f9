namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// The access token's lifetime is over; the caller may refresh it.
/// </summary>
public sealed class TokenExpiredException : Exception
{
    public TokenExpiredException() : base("Token expired")
    {
    }
}
