/*
 * Client for the mail API's forwarding endpoints, passing the WebHostInfo of each call to
 * ServiceProxyBase helpers. Listing and saving post a body, while deletions and both renames put
 * their values into the query of a Delete call.
 */
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class MailForwardingServiceProxy:ServiceProxyBase,IMailForwardingServiceProxy
{
    public MailForwardingServiceProxy(IWebAuthServiceProxy authServiceProxy) : base(authServiceProxy)
    {
    }

    /// <summary>
    /// A null reply becomes an empty list, so the result can be enumerated directly.
    /// </summary>
    public IEnumerable<MailForwarding> GetAll(MailForwardingRequest request, WebHostInfo host) =>
        Post<List<MailForwarding>>(host, "api/v1/MailForwarding/All", request) ?? new List<MailForwarding>();

    public MailForwarding Save(MailForwarding item, WebHostInfo hostInfo)
        => Post<MailForwarding>(hostInfo, "api/v1/MailForwarding", item);

    /// <summary>
    /// email must not be null, because Uri.EscapeDataString throws ArgumentNullException on null.
    /// </summary>
    public void DeleteBySource(string email, WebHostInfo hostInfo)
        => Delete(hostInfo, $"api/v1/MailForwarding?source={Uri.EscapeDataString(email)}");

    public void Delete(long id, WebHostInfo hostInfo)
        => Delete(hostInfo, $"api/v1/MailForwarding?id={id}");

    /// <summary>
    /// Both renames are sent as HTTP DELETE with the values escaped in the query.
    /// </summary>
    public void ChangeAlias(string alias, string newAlias, WebHostInfo hostInfo)
        => Delete(hostInfo, $"api/v1/MailForwarding/ChangeAlias?alias={Uri.EscapeDataString(alias)}&newAlias={Uri.EscapeDataString(newAlias)}");
    /// <summary>
    /// Both dest and newDest must be non-null for Uri.EscapeDataString, as with ChangeAlias.
    /// </summary>
    public void ChangeDest(string dest, string newDest, WebHostInfo hostInfo)
        => Delete(hostInfo, $"api/v1/MailForwarding/ChangeDest?dest={Uri.EscapeDataString(dest)}&newDest={Uri.EscapeDataString(newDest)}");
}
