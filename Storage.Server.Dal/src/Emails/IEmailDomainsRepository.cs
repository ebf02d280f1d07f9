/*
 * Declares email domains: add, fetch, delete, list by server and customer, match by domain name
 * per customer, and JSON updates.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Emails
{
    public interface IEmailDomainsRepository
    {
        EmailDomain Add(EmailDomain domain);
        EmailDomain Get(long id);
        void Delete(long id);
        IEnumerable<EmailDomain> GetAll(long serverId, int customerId);
        ICollection<EmailDomain> GetByDomain(string domain, int customerId);
        void UpdateJson(long id, string json);
    }
}
