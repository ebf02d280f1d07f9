/*
 * Client for the mail API's group endpoints. Every method turns its arguments into a relative
 * route and passes it, with the WebHostInfo argument, to a ServiceProxyBase helper. Save, GetAll,
 * Add and Remove also send a body. The helper base receives the authentication proxy that is given
 * to the constructor. Add and Remove send the same AddGroupRequest shape, and only the route tells
 * them apart.
 */
using Storage.Server.Dal.Groups;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class EmailGroupServiceProxy: ServiceProxyBase,IEmailGroupServiceProxy
{
    public EmailGroupServiceProxy(IWebAuthServiceProxy authServiceProxy) : base(authServiceProxy)
    {
    }

    public EmailServerGroup Save(EmailServerGroup emailServerGroup, WebHostInfo currentUser)=> 
        Post<EmailServerGroup>(currentUser, $"api/v1/Groups/Save", emailServerGroup);

    public void Delete(long id, WebHostInfo currentUser)
        => Delete(currentUser, $"api/v1/Groups?id={id}");

    /// <summary>
    /// Restore uses the same route and query as Delete and differs only in calling Put instead of
    /// Delete.
    /// </summary>
    public void Restore(long id, WebHostInfo currentUser)
        => Put(currentUser, $"api/v1/Groups?id={id}");

    public EmailServerGroup GetById(long id, WebHostInfo currentUser) =>
        Get<EmailServerGroup>(currentUser, $"api/v1/Groups/Get?id={id}");

    /// <summary>
    /// The external id is escaped before it goes into the query string, so reserved characters in it
    /// stay part of the value.
    /// </summary>
    public EmailServerGroup GetByExternalId(string externalId, WebHostInfo currentUser) =>
        Get<EmailServerGroup>(currentUser, $"api/v1/Groups/Get?externalId={Uri.EscapeDataString(externalId ?? string.Empty)}");

    /// <summary>
    /// The filter is posted as a body rather than sent as a query. A null reply becomes an empty
    /// array, so callers can enumerate the result without a null check.
    /// </summary>
    public IEnumerable<EmailServerGroup> GetAll(GroupRequest request, WebHostInfo currentUser) =>
        Post<EmailServerGroup[]>(currentUser, $"api/v1/Groups/Get", request) ?? Array.Empty<EmailServerGroup>();

    public void Add(ICollection<string> emails, string groupEmail, WebHostInfo currentUser)
        => Post(currentUser, $"api/v1/AddEmail", new AddGroupRequest
        {
            Emails = emails,
            GroupEmail = groupEmail
        });

    public void Remove(ICollection<string> emails, string groupEmail, WebHostInfo currentUser)
        => Post(currentUser, $"api/v1/DeleteEmail", new AddGroupRequest
        {
            Emails = emails,
            GroupEmail = groupEmail
        });
}
