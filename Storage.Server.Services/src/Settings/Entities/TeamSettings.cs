namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Settings of the team space (the "commands" application): whether it is on, its address and
/// the OAuth client it signs in with.
/// </summary>
public sealed class TeamSettings
{
    /// <summary>
    /// The team space is switched on.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Address of the team space.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// OAuth client id of the team space application.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// OAuth client secret of the team space application.
    /// </summary>
    public string ClientSecret { get; set; }
}
