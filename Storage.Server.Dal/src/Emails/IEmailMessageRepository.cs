/*
 * Declares storage for email messages and attachments: request-driven listing and counts, thread
 * grouping, lookups by external id or uid in folders, status, read and delete changes, drafts and
 * scheduled messages, folder counters, and async batch steps keyed by folder version.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailMessageRepository
    {
        /// <summary>
        /// Keyed by threadId and folderId rather than by message id; ctx defaults to null.
        /// </summary>
        void UpdateParent(string threadId, long folderId, ISessionContext ctx = null);
        /// <summary>
        /// Pages by a nullable startId and a size, optionally narrowed to one ownerId.
        /// </summary>
        List<EmailMessage> GetAll(long? startId, int size, long? ownerId = null);
        void DeleteAttachments(List<long> messageIds);
        List<EmailMessage> GetThread(long userEmailId, string threadId, ISessionContext ctx = null);
        List<EmailMessage> GetThread(List<long> userEmailIds, List<string> threadIds);
        List<EmailMessage> GetThreads(List<long> folderIds, List<string> threadIds);
        /// <summary>
        /// Takes a list of id strings and returns one string; UpdateTreadId takes such a string
        /// with an ownerId and also returns a string.
        /// </summary>
        string GetTreadId(List<string> ids, ISessionContext ctx = null);
        string UpdateTreadId(List<string> ids, string threadId, long ownerId);
        void UpdateTreadIdInMailbox(List<string> ids, string threadId, long userEmailId, ISessionContext ctx);
        List<long> GetLinked(long id);
        List<EmailMessage> GetByExternalId(long folderId, List<long> ids);
        /// <summary>
        /// Returns ShortEmailMessage values keyed by long; ids defaults to null.
        /// </summary>
        Dictionary<long, ShortEmailMessage> GetExternalIds(long folderId, List<long> ids = null);
        EmailMessageAttachment GetEmailMessageAttachment(long id);
        EmailMessageAttachment GetEmailMessageAttachments(string hash);
        List<EmailMessageAttachment> GetEmailMessageAttachments(List<long> messageIds);
        List<EmailMessageAttachment> GetAttachments(long userId);
        List<EmailMessageAttachment> GetAttachments(List<long> ids, ISessionContext ctx);
        List<long> GetIds(GetEmailMessageRequest request);
        /// <summary>
        /// Pages by lastId and limit within one folder, status and folderVersion; the next method
        /// takes the same arguments but yields EmailMessageUidLink records.
        /// </summary>
        Task<List<long>> GetIdsAsync(EmailMessageStatus status, long lastId, long folderId, int folderVersion, int limit, ISessionContext ctx);
        Task<List<EmailMessageUidLink>> GetUidLinksAsync(EmailMessageStatus status, long lastId, long folderId, int folderVersion, int limit, ISessionContext ctx);
        void SetStatus(IList<long> ids, EmailMessageStatus status, ISessionContext ctx = null);
        void Delete(long id);
        void Delete(IList<long> ids);
        /// <summary>
        /// wasRead carries the state to set, so one call can mark read or unread; MarkFolderAsRead
        /// does the same per folder.
        /// </summary>
        void MarkAsRead(long ownerId, long[] ids, bool wasRead);
        void MarkFolderAsRead(long ownerId, long folderId, bool wasRead);
        void Save(List<EmailMessage> items);
        void Save(List<EmailMessageAttachment> items);
        void SaveData(List<EmailMessageData> messages, EmailMessageDataItems items, ISessionContext sessionContext = null);
        void MoveScheduledMessagesToTrash(List<EmailMessageData> messages);
        void Update(List<ShortEmailMessage> items);
        (long LastProcessedId, int ProcessedCount) BackfillWasSentForOutgoingMessages(long lastProcessedId, int batchSize);
        void Create(EmailMessage item, ISessionContext sessionContext);
        void UpdateDraft(EmailMessage item, ISessionContext sessionContext);
        /// <summary>
        /// GetByIds and GetUidsByIds share ids, isApi and ctx, with isApi false by default.
        /// </summary>
        List<EmailMessage> GetByIds(ICollection<long> ids, bool isApi = false, ISessionContext ctx = null);
        List<long> GetUidsByIds(ICollection<long> ids, bool isApi = false, ISessionContext ctx = null);
        /// <summary>
        /// Works on one folder and folderVersion in batches of batchSize and returns an int.
        /// </summary>
        int DeleteByCleanTask(long folderId, int folderVersion, int batchSize);
        /// <summary>
        /// Pairs with SaveDeleted on the same messageId, userEmailId and wasSent key.
        /// </summary>
        bool WasDeleted(string messageId, long userEmailId, bool wasSent);
        void SaveDeleted(string messageId, long userEmailId, bool wasSent);
        void MoveScheduledMessagesToFolder(long outboxFolderId, long scheduledFolderId, ISessionContext sessionContext = null);
        void DeleteAttachmentsByHash(List<string> filenamesHashes);
        /// <summary>
        /// Get, GetCount and GetUnreadCount take the same GetEmailMessageRequest, so one request
        /// drives a list, its count and unread Counters.
        /// </summary>
        List<EmailMessage> Get(GetEmailMessageRequest request);
        int GetCount(GetEmailMessageRequest request);
        Counters GetUnreadCount(GetEmailMessageRequest request);
        List<Counters> GetsCounters(GetCounterRequest request);
        /// <summary>
        /// Takes folder ids like GetCountersFromTable, which also takes a showThreads flag.
        /// </summary>
        void RecalcFolderCounters(IList<long> folderIds);
        List<Counters> GetCountersFromTable(IList<long> folderIds, bool showThreads);
        List<EmailMessage> GetChildren(long id, long userId);
        List<EmailMessage> GetChildren(List<long> ids, long userId);
        List<EmailMessageData> GetData(GetEmailMessageDataRequest request, EmailMessageDataItems items);
        long GetMessageId(long folderId, long uid, long userId);
        void ClearIsDeletedForRootsAndChildren(long ownerId, long[] rootIds);
        FolderStat GetImapStat(long folderId, ISessionContext sessionContext);
        Task<bool> ExistsUndeleted(long folderId, int folderVersion, ISessionContext sessionContext);
        /// <summary>
        /// Pages EmailMessageUidLink records by lastId and limit; MoveToFolderAsync takes such
        /// links with a target folder and version and returns an int.
        /// </summary>
        Task<List<EmailMessageUidLink>> GetFolderMessageLinksAsync(long folderId, long lastId, int limit, ISessionContext sessionContext);
        Task<int> MoveToFolderAsync(long targetFolderId, int targetFolderVersion, IReadOnlyCollection<EmailMessageUidLink> messages, ISessionContext sessionContext);
        Task<bool> HasMessagesInFolderAsync(long folderId, ISessionContext sessionContext);
        /// <summary>
        /// Takes only a limit, with no lastId cursor unlike GetFolderMessageLinksAsync.
        /// </summary>
        Task<List<long>> GetFolderMessageIdsAsync(long folderId, int limit, ISessionContext sessionContext);
    }
}
