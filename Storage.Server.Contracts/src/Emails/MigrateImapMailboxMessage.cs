namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload asking to copy one mailbox from a source IMAP server to a destination one.
/// </summary>
public sealed class MigrateImapMailboxMessage
{
    public ImapMailboxConnection Source { get; set; }
    public ImapMailboxConnection Destination { get; set; }

    /// <summary>
    /// Id that ties the log lines of one migration together.
    /// </summary>
    public string? CorrelationId { get; set; }
}
