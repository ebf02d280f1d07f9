namespace Storage.Server.Contracts.Contacts;

/// <summary>
/// Queue payload asking to rebuild the e-mail search index, page by page downward from
/// LastMessageId (from the newest message when it is null).
/// </summary>
public sealed class ReindexEmailMessage
{
    /// <summary>
    /// Drop the existing index before indexing again.
    /// </summary>
    public bool DropOld { get; set; }

    /// <summary>
    /// Id to continue below; null starts from the newest message.
    /// </summary>
    public long? LastMessageId { get; set; }

    /// <summary>
    /// Who asked for the reindex, for the log.
    /// </summary>
    public string? Source { get; set; }
}
