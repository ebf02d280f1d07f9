namespace Storage.Server.Services.Impl.Auth;

/// <summary>
/// Access/refresh token pair.
/// </summary>
public sealed class TokenPair
{
    /// <summary>
    /// The access token; its lifetime comes from OAuth20ServerSettings.AccessTokenExpiration.
    /// </summary>
    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }
}
