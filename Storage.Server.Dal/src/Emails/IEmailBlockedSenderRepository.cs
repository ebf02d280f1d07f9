/*
 * Declares blocked sender addresses per user mailbox: listing and adding take customer ids,
 * address book ids and a global access flag, while existence is checked per address or by
 * filtering a list.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailBlockedSenderRepository
    {
        List<EmailBlockedSender> GetByUserEmailId(long userEmailId, List<int> customerIds, List<long> addressBookIds, bool hasGlobalCustomerAccess);
        List<string> GetExistingEmails(long userEmailId, List<string> emails);
        EmailBlockedSender Add(long userEmailId, string email, List<int> customerIds, List<long> addressBookIds, bool hasGlobalCustomerAccess);
        bool Delete(long userEmailId, long id);
        bool Exists(long userEmailId, string email);
    }
}
