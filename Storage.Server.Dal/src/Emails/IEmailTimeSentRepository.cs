/*
 * Declares storage of send-time items keyed by message id: a per-message lock, plus reads, saves
 * and deletes under a session context. The read of all items takes no context.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

public interface IEmailTimeSentRepository
{
    void LockMessage(long messageId, ISessionContext sessionContext);

    List<EmailTimeSentItem> GetAllEmailTimeSentItems();
    
    List<EmailTimeSentItem> GetItems(IEnumerable<long> messageIds, ISessionContext sessionContext);
    
    void Save(EmailTimeSentItem item, ISessionContext sessionContext);

    void Delete(long  messageId, ISessionContext sessionContext);

    void Delete(IEnumerable<long> messageIds, ISessionContext sessionContext);
}
