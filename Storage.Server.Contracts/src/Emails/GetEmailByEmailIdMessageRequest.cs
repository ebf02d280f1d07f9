namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Request for the messages of a folder list that may also be given as mailboxes: the folders of
/// each mailbox in <see cref="UserEmailIds"/> are added to the search.
/// </summary>
public sealed class GetEmailByEmailIdMessageRequest : GetEmailMessageRequest
{
    /// <summary>
    /// Mailboxes whose folders are searched; null or empty when only folders are given.
    /// </summary>
    public List<long>? UserEmailIds { get; set; }
}
