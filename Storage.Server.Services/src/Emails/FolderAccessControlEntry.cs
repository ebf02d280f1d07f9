namespace Storage.Server.Services.Emails;

/// <summary>
/// Rights of one identifier (user or group) on a mail folder.
/// </summary>
public sealed class FolderAccessControlEntry
{
    public string Identifier { get; set; }

    /// <summary>
    /// Rights letters, e.g. "lrs".
    /// </summary>
    public string Rights { get; set; }
}
