namespace Storage.Server.Dal.Emails;

/// <summary>
/// Message state kept in short form for syncing with the mail server.
/// </summary>
public sealed class ShortEmailMessage
{
    /// <summary>Unique message id on mailserver</summary>
    public long Uid { get; set; }

    /// <summary>Email Message Id</summary>
    public long Id { get; set; }

    /// <summary>Email Message WasRevoked</summary>
    public bool IsRevoked { get; set; }

    /// <summary>Email Message IsDeleted </summary>
    public bool IsDeleted { get; set; }

    /// <summary>Email Message WasRead </summary>
    public bool WasRead { get; set; }

    /// <summary>Email Message Important </summary>
    public bool Important { get; set; }

    /// <summary>Only for comparing with emails from smtp</summary>
    public long Tag { get; set; }
}
