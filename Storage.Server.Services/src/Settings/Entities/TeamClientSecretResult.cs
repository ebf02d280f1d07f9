namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// OAuth client of the team space after its secret was generated anew.
/// </summary>
public sealed class TeamClientSecretResult
{
    /// <summary>
    /// Client id.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// The new client secret.
    /// </summary>
    public string ClientSecret { get; set; }
}
