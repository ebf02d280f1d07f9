/*
 * Declares message auto actions keyed by hash lists within one mailbox: batch saves, reads and
 * deletes.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailMessageAutoActionsRepository
    {
        List<EmailMessageAutoActions> Save(List<EmailMessageAutoActions> items);
        List<EmailMessageAutoActions> Get(List<string> hashList, long userEmailId);
        void Delete(List<string> hashList, long userEmailId);
    }
}
