namespace Storage.Server.Dal.Emails.Entities;
/// <summary>
/// Stored as an integer, so the numeric values must not be renumbered.
/// </summary>
public enum EmailServerIntegrationType
{
    None = 0,
    Ssh = 1,
    Api = 2
}
