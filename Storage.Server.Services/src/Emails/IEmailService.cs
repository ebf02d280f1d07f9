/*
 * Declares the mailbox operations the server offers: IMAP access lists and rights checks, moving,
 * deleting, labelling and favouriting messages, filters and junk training, blocked senders, send
 * errors, and saving, re-checking or changing mailboxes. Most calls take the acting User alongside
 * a mailbox, folder or message id. Rights checks pass AccessType.None when no access level is
 * given. ClearFolderAsync is the only member that returns a Task, so it is the only one callers
 * await.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailService
{
    void AddImapAcl(long userEmailId, EmailAclItem aclItem, User user);
    void DeleteImapAcl(long userEmailId, EmailAclItem aclItem, User user);
    List<EmailAclItem> GetImapAcl(long userEmailId, User user);
    /// <summary>
    /// Checks rights by message id, while HasRights below checks by mailbox id.
    /// </summary>
    bool HasRightsToMessage(User user, long messageId, AccessType accessType = AccessType.None);
    bool HasRights(long userEmailId, User user, AccessType accessType = AccessType.None);
    /// <summary>
    /// Ids are given together with the folder that holds them, and the bool result goes back to the
    /// caller.
    /// </summary>
    bool Delete(long[] ids, long folderId, User user);
    void DeleteDraftAfterTemplateCreated(long messageId, long folderId, User user);
    List<EmailServer> GetServers(int customerId);
    void SaveLink(string password, User user);
    /// <summary>
    /// The timeout is optional; null is passed when the caller gives none.
    /// </summary>
    void CheckConnectSmtp(UserEmail email, int? timeout = null);
    List<Counters> GetCounters(GetEmailMessageRequest request);
    void RunFilter(long folderId, EmailSettingsFilter filter, User user);
    EmailSettingsItem SaveSettings(User user, EmailSettingsItem item);
    void FilterApply(List<EmailMessage> messages, EmailFolder folder, User user, EmailSettingsItem settings);
    void TrainJunk(JunkTrainRequest request, User user);
    double GetJunkScore(long id, User user);

    List<EmailBlockedSenderResponse> GetBlockedSenders(long userEmailId, User user);
    EmailBlockedSenderResponse AddBlockedSender(long userEmailId, string email, User user);
    bool DeleteBlockedSender(long userEmailId, long id, User user);
    bool IsBlockedSender(long userEmailId, string email);
    List<string> GetExistingBlockedSenderEmails(long userEmailId, List<string> emails);
    /// <summary>
    /// The result is typed as object. The target directory and the ApiContext are optional and
    /// default to null.
    /// </summary>
    object SaveToDisk(long folderId, long messageId, User user, string fileName, long? directoryId = null, ApiContext context = null);
    /// <summary>
    /// Получить сообщения почтового ящика
    /// </summary>
    /// <param name="request">request</param>
    /// <returns>GetEmailMessageResponse</returns>
    GetEmailMessageResponse GetMessages(GetEmailByEmailIdMessageRequest request);
    /// <summary>
    /// Errors come back one page at a time, selected by offset and size in the given sort order.
    /// </summary>
    GetErrorsFolderResponse GetErrors(long emailId, int offset, int size, SortMode sortOrder, User user);
    void DeleteError(long sendItemId, User user);
    ErrorsFolderEditResponse ReopenError(long sendItemId, User user);
    bool MarkAsFavorite(long[] ids, long folderId, User user, bool isFavorite);
    /// <summary>
    /// Добавление/удаление меток у выбранных писем из списка
    /// </summary>
    /// <param name="ids"></param>
    /// <param name="messageIds"></param>
    /// <param name="folderId"></param>
    /// <param name="user"></param>
    /// <param name="enable">true - добавляем метки, false - удаляем метки</param>
    /// <returns></returns>
    bool UpdateLabels(long[] ids, long[] messageIds, long folderId, User user, bool enable);
    /// <summary>
    /// ignoreUser defaults to false, so a caller has to pass true explicitly to ignore the user.
    /// </summary>
    EmailMessageAttachment GetMessageAttachment(long id, User user, bool ignoreUser = false);
    /// <summary>
    /// Works on message uids within one folder, unlike the id-based Delete above.
    /// </summary>
    bool DeleteUids(List<long> uids, long folderId, User user);
    /// <summary>
    /// Picks messages by a uid list; MoveMessageNew below picks them by an id array instead.
    /// </summary>
    bool MoveMessage(long fromId, long toId, List<long> uids, User user);
    bool MoveMessageNew(long fromId, long toId, long[] ids, User user);
    /// <summary>
    /// Takes a whole request object, whereas SaveExists below takes an existing UserEmail and the
    /// user.
    /// </summary>
    UserEmail Save(SaveEmailRequest request);
    /// <summary>
    /// Обновление существующего ящика
    /// </summary>
    /// <param name="email"></param>
    /// <param name="user"></param>
    /// <param name="check"></param>
    UserEmail SaveExists(UserEmail email, User user, bool check = true);
    UserEmail CheckExistsEmail(UserEmail email, User user);
    void ChangeEmailPassword(ChangeEmailPasswordRequest request, User user);
    bool CheckUserEmail(long id, User user);
    void ChangeEmailPasswordLocal(List<UserEmail> emails, string password);
    /// <summary>
    /// serverId is nullable, so the check can run without naming a server.
    /// </summary>
    EmailExistsStatus CheckEmailByServer(string email, int customerId, long? serverId);
    void CheckConditions(List<EmailMessageAutoActions> sendAutoActions, EmailFolder folder, EmailSettingsFilter filter, User user, List<EmailMessage> messages);
    /// <summary>
    /// Takes a full address string plus customerId and may return several servers.
    /// </summary>
    ICollection<EmailServer> FindServerByDomain(string email, int customerId);
    void ChangeEmail(ChangeEmailRequest request, User user);
    bool ValidateEmailPassword(long serverId, string password);
    /// <summary>
    /// Получить детализацию по статусу отправки письма
    /// </summary>
    /// <param name="messageId">messageId</param>
    /// <param name="user">Пользователь, запрашивающий статус</param>
    /// <returns>SendingStatusItem</returns>
    SendingStatusItem GetSendingStatus(long messageId, User user);
    /// <summary>
    /// The only asynchronous member.
    /// </summary>
    Task ClearFolderAsync(long folderId, User user);
}
