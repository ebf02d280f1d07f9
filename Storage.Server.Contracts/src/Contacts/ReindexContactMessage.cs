namespace Storage.Server.Contracts.Contacts;

/// <summary>
/// Queue payload asking to rebuild the contact search index.
/// </summary>
public sealed class ReindexContactMessage
{
    /// <summary>
    /// Drop the existing index before indexing again.
    /// </summary>
    public bool DropOld { get; set; }
}
