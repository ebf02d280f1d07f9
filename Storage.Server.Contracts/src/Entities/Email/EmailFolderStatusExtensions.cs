/*
 * Groups folder statuses into two checks, one for folders being removed or already removed and one
 * for folders that are shown.
 */
namespace Storage.Server.Contracts.Entities.Email;

public static class EmailFolderStatusExtensions
{
    public static bool IsDeleting(this EmailFolderStatus status)
    {
        return status is 
            EmailFolderStatus.Deleted or
            EmailFolderStatus.PendingDeleting or
            EmailFolderStatus.AwaitingImapDeletion or
            EmailFolderStatus.AwaitingLocalDeletion;
    }

    /// <summary>
    /// Only None and Expanded count as visible, so every deleting status is hidden.
    /// </summary>
    public static bool IsVisible(this EmailFolderStatus status)
    {
        return status is EmailFolderStatus.None or EmailFolderStatus.Expanded;
    }
}
