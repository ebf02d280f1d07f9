/*
 * Declares stored-message access and persistence: loading by id or by folder and uid, saving into
 * a folder type, thread updates, MIME retrieval and attachment lookup, read marking, and preparing
 * editable copies. UpdateThreads takes a User while UpdateThread takes a userEmailId and an
 * ISessionContext, and the second Save overload adds a userEmailId to the first.
 * GetPreviewAttachments is the only asynchronous member.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using MimeKit;
using Storage.Server.Dal;
using Storage.Server.Services.Emails.Entities;
using System.Threading.Tasks;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageService
{
    /// <summary>
    /// ignoreUser defaults to false here and in GetMessages.
    /// </summary>
    EmailMessage GetMessage(long id, User user, bool ignoreUser = false);
    void SaveMessages(PersistEmailMessageRequest request);
    void Create(EmailMessage item, ISessionContext sessionContext);
    EmailMessageAttachment GetAttachments(long id, long folderId, User user, string fileName);
    void UpdateThreads(EmailMessage mailMessage, List<string> messageIds, User user);
    void UpdateThread(EmailMessage mailMessage, List<string> messageIds, long userEmailId, ISessionContext session);
    MimeMessage GetMimeMessage(long uid, long folderId, User user);
    void Save(EmailMessage message, User user, EmailFolderType folderType, ISessionContext session);
    void Save(EmailMessage message, User user, EmailFolderType folderType, long userEmailId,
        ISessionContext session);
    EmailMessage PrepareEditableMessage(EmailMessage message, User user);
    /// <summary>
    /// copyAttachmentFiles is required; CleanupPreparedFiles below takes a read-only collection of
    /// created file ids.
    /// </summary>
    PreparedEmailMessage PrepareNewEditableMessage(EmailMessage message, User user, bool copyAttachmentFiles);
    void CleanupPreparedFiles(IReadOnlyCollection<long> createdFileIds);
    // Удаляет письмо из кеша.
    void RemoveFromCache(long messageId);
    bool CheckEmailAuthor(Dal.Emails.Entities.UserEmail email, EmailMessage message);
    /// <summary>
    /// Both id and uid are nullable here, unlike the first GetMessage overload, which requires an
    /// id.
    /// </summary>
    EmailMessage GetMessage(long? id, long? uid, long folderId, User user);
    long GetMessageId(long folderId, long uid, long userId);
    List<EmailMessage> GetMessages(List<long> ids, User user, bool ignoreUser = false);
    bool MarkAsRead(long[] ids, long folderId, User user, bool wasRead);
    /// <summary>
    /// includeInlineParts defaults to true.
    /// </summary>
    MimePart FindMimePart(MimeMessage mime, EmailMessageAttachment attachment, bool includeInlineParts = true);
    Task<List<AttachmentPreviewResponse>> GetPreviewAttachments(List<long> attachmentIds, User user);
}
