/*
 * Declares attachment storage for email messages: create and update from a whole message, delete
 * by ids, reads per message or async per batch, finding which given file ids other messages use,
 * and deletion by message ids or by file id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Emails;

public interface IEmailAttachmentRepository
{
    void Create(Contracts.Entities.Email.EmailMessage message, ISessionContext sessionContext);
    void Update(Contracts.Entities.Email.EmailMessage message, ISessionContext sessionContext);
    void Delete(List<long> ids, ISessionContext sessionContext);
    List<Contracts.Entities.Email.EmailMessageAttachment> Get(long messageId);
    Task<List<Contracts.Entities.Email.EmailMessageAttachment>> GetBatchAsync(IReadOnlyCollection<long> messageIds, ISessionContext sessionContext);
    Task<List<long>> GetFileIdsUsedByOtherMessagesAsync(IReadOnlyCollection<long> fileIds, IReadOnlyCollection<long> messageIds, ISessionContext sessionContext);
    Task DeleteByMessageIdsAsync(IReadOnlyCollection<long> messageIds, ISessionContext sessionContext);
    void DeleteByFileId(long id);
}
