/*
 * Declares reading and saving sync state per email folder.
 */
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailFolderSyncStateRepository
    {
        EmailFolderSyncState Get(long folderId);
        void Save(EmailFolderSyncState state);
    }
}
