/*
 * Declares email folders per user and mailbox: saving, lookups, children, fetch info and ordering,
 * plus async steps for folder versions, guarded status changes, and the deletion flow of marking
 * folders deleting, finding them per mailbox, and locating mailboxes with orphaned deleting
 * folders.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailFolderRepository
    {
        void UpdateStatus(long id, EmailFolderStatus status);
        EmailFolder Save(EmailFolder item, ISessionContext sessionContext = null);
        EmailFolder GetById(long id, ISessionContext sessionContext = null);
        EmailFolder GetExists(string name, long? parentId, long? userEmailId, long userId);
        void Delete(long id);
        /// <summary>
        /// This overload takes a userId in place of the optional session context.
        /// </summary>
        EmailFolder GetById(long id, long userId);
        List<EmailFolder> GetByUserId(long userId);
        List<EmailFolder> GetChildren(long id);
        List<EmailFolder> GetByEmailId(long userEmailId, ISessionContext sessionContext = null);
        void UpdateFetchInfo(EmailFolder folder);
        void SetFoldersOrder(long[] folderIds, int[] orders);
        Task<int> IncrementFolderVersionAsync(long folderId);
        /// <summary>
        /// Takes the status expected now and the one to set, and returns whether the change
        /// applied.
        /// </summary>
        Task<bool> TryChangeStatusAsync(long folderId, EmailFolderStatus expectedStatus, EmailFolderStatus newStatus, CancellationToken cancellationToken = default);
        Task<int> MarkDeletingAsync(IReadOnlyCollection<long> folderIds, ISessionContext sessionContext, CancellationToken cancellationToken = default);
        Task<List<EmailFolder>> GetDeletingFoldersAsync(long userEmailId, CancellationToken cancellationToken = default);
        Task<List<long>> GetMailboxesWithOrphanDeletingFoldersAsync(int limit, CancellationToken cancellationToken = default);
        Task<EmailFolder> GetByIdIncludingDeletingAsync(long id, CancellationToken cancellationToken = default);
    }
}
