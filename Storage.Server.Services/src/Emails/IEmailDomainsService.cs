/*
 * Declares email domain management: listing by server and customer, adding, reading, deleting and
 * linking domains, and finding servers for a domain.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

public interface IEmailDomainsService
{
    IEnumerable<EmailDomain> GetEmailDomains(long serverId, int customerId);
    /// <summary>
    /// Besides the returned status, the record string comes back only through the out parameter.
    /// </summary>
    CheckDomainStatus LinkDomain(string domain, bool check, int serverId, out string record);
    EmailDomain AddDomain(string domain, int customerId, int serverId);
    EmailDomainExtended GetEmailDomain(long id, bool isCheck);
    void DeleteEmailDomain(long id);
    string LinkRecordInfo(long serverId);
    ICollection<EmailServer> GetEmailServer(string domain, int customerId);
}
