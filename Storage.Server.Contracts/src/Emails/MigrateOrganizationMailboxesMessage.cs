namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload asking to move every mailbox of a customer to another IMAP server, one
/// <see cref="MigrateImapMailboxMessage"/> per mailbox.
/// </summary>
public sealed class MigrateOrganizationMailboxesMessage
{
    public int CustomerId { get; set; }

    /// <summary>
    /// Destination mail server.
    /// </summary>
    public long EmailServerId { get; set; }

    /// <summary>
    /// Id that ties the log lines of the migration together; one is made when it is empty.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Accept certificates that do not validate on the source and on the destination server.
    /// </summary>
    public bool SourceAllowInvalidCertificates { get; set; }
    public bool DestinationAllowInvalidCertificates { get; set; }
}
