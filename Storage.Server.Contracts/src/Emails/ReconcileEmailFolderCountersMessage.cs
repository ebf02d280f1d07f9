namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Queue payload asking to recount the stored message counters of folders: the given folders,
/// or all folders of a mailbox.
/// </summary>
public sealed class ReconcileEmailFolderCountersMessage
{
    /// <summary>
    /// Mailbox whose folders are recounted when no folders are given.
    /// </summary>
    public long EmailId { get; set; }

    public List<long>? FolderIds { get; set; }
}
