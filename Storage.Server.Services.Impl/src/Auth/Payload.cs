namespace Storage.Server.Services.Impl.Auth;

/// <summary>
/// Claims payload embedded in issued access/refresh tokens.
/// </summary>
public sealed class Payload
{
    public string Name { get; set; }

    public long UserId { get; set; }

    public string ExternalId { get; set; }

    /// <summary>
    /// Optional expiry value; null means the payload carries no expiry claim.
    /// </summary>
    public long? Exp { get; set; }

    public string Type { get; set; }

    /// <summary>
    /// OAuth client id this token was issued to.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Space-delimited granted scopes.
    /// </summary>
    public string Scope { get; set; }
}
