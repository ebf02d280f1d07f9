/*
 * Declares email-domain management keyed by server and customer ids. LinkDomain returns a
 * CheckDomainStatus and also hands back a record string through an out parameter; serverId is a
 * long in some members and an int in others.
 */
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

public interface IEmailDomainsService
{
    IEnumerable<EmailDomain> GetEmailDomains(long serverId, int customerId);
    CheckDomainStatus LinkDomain(string domain, bool check, int serverId, out string record);
    EmailDomain AddDomain(string domain, int customerId, int serverId);
    EmailDomainExtended GetEmailDomain(long id, bool isCheck);
    void DeleteEmailDomain(long id);
    string LinkRecordInfo(long serverId);
    EmailServer GetEmailServer(string domain);
}
