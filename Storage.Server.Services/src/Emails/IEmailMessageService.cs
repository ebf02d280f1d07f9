/*
 * Declares how stored email messages are read, saved, threaded, marked read and prepared for
 * editing. It also declares how their MIME form, raw source, attachments and attachment previews
 * are reached. Several reads take an ignoreUser flag that defaults to false, and several writes
 * take a session context from the caller.
 */
using MimeKit;
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageService
{
    EmailMessage GetMessage(long id, User user, bool ignoreUser = false);
    void SaveMessages(PersistEmailMessageRequest request);
    void Create(EmailMessage item, ISessionContext sessionContext);
    EmailMessageAttachment GetAttachments(long id, long folderId, User user, string fileName);
    void UpdateThreads(EmailMessage mailMessage, List<string> messageIds, User user);
    void UpdateThread(EmailMessage mailMessage, List<string> messageIds, long userEmailId, ISessionContext session);
    MimeMessage GetMimeMessage(long uid, long folderId, User user);
    byte[] GetSource(long id, User user);
    /// <summary>
    /// This Save overload has no mailbox id; the next one takes an explicit userEmailId.
    /// </summary>
    void Save(EmailMessage message, User user, EmailFolderType folderType, ISessionContext session);
    void Save(EmailMessage message, User user, EmailFolderType folderType, long userEmailId, ISessionContext session);
    EmailMessage PrepareEditableMessage(EmailMessage message, User user);
    PreparedEmailMessage PrepareNewEditableMessage(EmailMessage message, User user, bool copyAttachmentFiles);
    void CleanupPreparedFiles(IReadOnlyCollection<long> createdFileIds);
    void RemoveFromCache(long messageId);
    bool CheckEmailAuthor(Dal.Emails.Entities.UserEmail email, EmailMessage message);
    /// <summary>
    /// Takes a nullable id and a nullable uid together with the folder id.
    /// </summary>
    EmailMessage GetMessage(long? id, long? uid, long folderId, User user);
    long GetMessageId(long folderId, long uid, long userId);
    List<EmailMessage> GetMessages(ICollection<long> ids, User user, bool ignoreUser = false);
    bool MarkAsRead(long[] ids, long folderId, User user, bool wasRead);
    /// <summary>
    /// The includeInlineParts flag defaults to true, so a caller must pass false to change it.
    /// </summary>
    MimePart FindMimePart(MimeMessage mime, EmailMessageAttachment attachment, bool includeInlineParts = true);
    Task<List<AttachmentPreviewResponse>> GetPreviewAttachments(List<long> attachmentIds, User user);
}
