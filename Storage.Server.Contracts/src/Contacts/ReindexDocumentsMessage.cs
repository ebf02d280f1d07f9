namespace Storage.Server.Contracts.Contacts;

/// <summary>
/// Queue payload asking to rebuild the document search index.
/// </summary>
public sealed class ReindexDocumentsMessage
{
    /// <summary>
    /// Drop the existing index before indexing again.
    /// </summary>
    public bool DropOld { get; set; }
}
