namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload with fetched messages whose read state is to be stored.
/// </summary>
public sealed class MarkAsReadEmailMessage
{
    public List<EmailMarkAsRead> Items { get; set; }
}
