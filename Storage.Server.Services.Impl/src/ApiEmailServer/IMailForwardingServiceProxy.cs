/*
 * Lists, saves and deletes mail forwarding entries, by id or by source address, and renames
 * aliases or destinations from an old value to a new one; each call carries a WebHostInfo.
 */
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public interface IMailForwardingServiceProxy
{
    IEnumerable<MailForwarding> GetAll(MailForwardingRequest request, WebHostInfo host);
    MailForwarding Save(MailForwarding item, WebHostInfo hostInfo);
    void DeleteBySource(string email, WebHostInfo hostInfo);
    void Delete(long id, WebHostInfo hostInfo);

    void ChangeAlias(string alias, string newAlias, WebHostInfo hostInfo);

    void ChangeDest(string dest, string newDest, WebHostInfo hostInfo);
}
