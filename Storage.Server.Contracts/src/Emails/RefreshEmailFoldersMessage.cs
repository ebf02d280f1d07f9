using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload asking to refresh the folder list of one mailbox of a user from its IMAP server.
/// </summary>
public sealed class RefreshEmailFoldersMessage
{
    public User User { get; set; }

    /// <summary>
    /// Id of the user's mailbox.
    /// </summary>
    public long EmailId { get; set; }

    public string? EmailAddress { get; set; }

    /// <summary>
    /// Refresh now instead of at the next scheduled run.
    /// </summary>
    public bool SendImmediately { get; set; }
}
