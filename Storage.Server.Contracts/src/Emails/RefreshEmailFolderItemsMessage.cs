namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload asking to fetch new messages of the folders of a message request from the IMAP
/// server.
/// </summary>
public sealed class RefreshEmailFolderItemsMessage
{
    public GetEmailMessageRequest Request { get; set; }
}
