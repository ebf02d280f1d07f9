namespace Storage.Server.Contracts.Entities.Email;

public static class EmailFolderStatusExtensions
{
    /// <summary>
    /// True for every delete status: user, sync, spam and full.
    /// </summary>
    public static bool IsDeleting(this EmailFolderStatus status)
    {
        return status is 
            EmailFolderStatus.UserDelete or
            EmailFolderStatus.SyncDelete or
            EmailFolderStatus.SpamDelete or
            EmailFolderStatus.FullDelete;
    }

    /// <summary>
    /// Only Ok and SyncNeed count as visible; all other statuses, deleting ones included, are
    /// hidden.
    /// </summary>
    public static bool IsVisible(this EmailFolderStatus status)
    {
        return status is EmailFolderStatus.Ok or EmailFolderStatus.SyncNeed;
    }
}
