namespace Storage.Server.Services.Auth.Exceptions;

/// <summary>
/// No access token matches the one given.
/// </summary>
public sealed class TokenNotFoundException : Exception
{
    public TokenNotFoundException() : base("Token not found")
    {
    }

    public TokenNotFoundException(string token) : base($"Token \"{token}\" not found")
    {
        Token = token;
    }

    /// <summary>
    /// The token that was looked for.
    /// </summary>
    public string Token { get; }
}
