namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Messages whose data is read: the given Ids, or else the messages of a folder whose server uid
/// lies between MinUid and MaxUid (both inclusive; 0 or less leaves that side open).
/// </summary>
public sealed class GetEmailMessageDataRequest
{
    public List<long>? Ids { get; set; }
    public long? FolderId { get; set; }
    public long MinUid { get; set; }
    public long MaxUid { get; set; }
}
