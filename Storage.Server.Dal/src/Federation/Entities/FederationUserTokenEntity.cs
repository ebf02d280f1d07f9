namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Токен пользователя на home-сервере.
/// </summary>
public sealed class FederationUserTokenEntity
{
    /// <summary>
    /// ID пользователя.
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// ID сервера, на котором используется токен.
    /// </summary>
    public long ServerId { get; set; }

    /// <summary>
    /// Access token.
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Refresh token.
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Момент истечения access token.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}
