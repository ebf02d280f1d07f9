/*
 * Client for the mail API's user, domain, alias, canonical-name and LDAP endpoints, built on
 * ServiceProxyBase helpers with a WebHostInfo passed to each call. The synchronous methods return
 * the helper's result directly, and most async methods await PostAsync. DeleteAsync and
 * IsExistsAsync instead run their request synchronously and wrap the outcome in a finished task.
 * Wherever a string goes into a query through Uri.EscapeDataString, a null is first turned into an
 * empty value.
 */
using Storage.Server.Common.Extensions;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class EmailServiceProxy: ServiceProxyBase,IEmailServiceProxy
{
    public EmailServiceProxy(IWebAuthServiceProxy authServiceProxy) : base(authServiceProxy)
    {
    }

    /// <summary>
    /// offset and count select one page of the domain list.
    /// </summary>
    public IEnumerable<ApiEmailDomain> GetAllDomains(int offset, int count, string like, WebHostInfo hostInfo)
    => Get<ApiEmailDomain[]>(hostInfo,$"api/v1/Domain/All?offset={offset}&count={count}&like={like}");

    public void DeleteDomain(string domain, WebHostInfo hostInfo)
        => Delete(hostInfo, $"api/v1/email/Domain?domain={domain}");

    /// <summary>
    /// Creation is sent as a Put with the domain in the query and no body, and the reply is passed
    /// back untyped.
    /// </summary>
    public object? CreateDomain(string domain, WebHostInfo hostInfo)
        => Put<object>(hostInfo, $"api/v1/email/CreateDomain?domain={domain}");

    public MailUser Save(MailUser mailUser, WebHostInfo hostInfo)
        => Post<MailUser>(hostInfo, "api/v1/Email",mailUser);

    public MailUser Get(string login, long domainId,WebHostInfo hostInfo) =>
        Get<MailUser>(hostInfo, $"api/v1/Email/GetLogin?login={login}&domainId={domainId}");

    /// <summary>
    /// A null reply becomes an empty list, so the result can be enumerated directly.
    /// </summary>
    public IEnumerable<MailUser> GetAll(MailUserRequest request, WebHostInfo hostInfo) =>
        Post<List<MailUser>>(hostInfo, "api/v1/Email/Get", request) ?? new List<MailUser>();

    public void Delete(long id, WebHostInfo hostInfo)
        => Delete(hostInfo, $"api/v1/Email?id={id}");

    /// <summary>
    /// The address is escaped as a query value, so a '+' in it travels as %2B and the '@' as %40.
    /// </summary>
    public MailUser GetByEmail(string email, WebHostInfo hostInfo) =>
        Get<MailUser>(hostInfo, $"api/v1/Email?name={Uri.EscapeDataString(email ?? string.Empty)}");
    
    /// <summary>
    /// The server entity and its list of sync configs travel together in one body.
    /// </summary>
    public LdapServer SaveLdapServer(LdapServerWithConfigsRequest request, WebHostInfo hostInfo) =>
        Post<LdapServer>(hostInfo, "api/v1/LdapServer/with-configs", request);

    /// <summary>
    /// The server id forms a path segment, and the route asks only for the active configs of that
    /// server.
    /// </summary>
    public List<LdapSyncConfig> GetLdapSyncConfig(long serverId, WebHostInfo hostInfo) =>
        Get<List<LdapSyncConfig>>(hostInfo, $"api/v1/LdapSyncConfig/server/{serverId}/active");

    /// <summary>
    /// Sends a CreateEmailRequest to the same route that Save uses for a MailUser and awaits the
    /// reply.
    /// </summary>
    public async Task<MailUser> SaveAsync(CreateEmailRequest request, WebHostInfo hostInfo)
    {
        return await PostAsync<MailUser>(hostInfo, "api/v1/Email", request).ConfigureAwait(false);
    }

    /// <summary>
    /// method crate user on email API by email
    /// </summary>
    /// <param name="request">request entity</param>
    /// <param name="hostInfo">author info</param>
    /// <returns>mail user </returns>
    /// <exception cref="ArgumentNullException">request is empty</exception>
    private async Task<MailUser> CreateUser(CreateEmailRequest request, WebHostInfo hostInfo)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        var split = request.Email.Split("@");
        var domain = GetAllDomains(0, 1000, string.Empty, hostInfo)
            .FirstOrDefault(x => x.Name.ToLowerInvariantLocal() == split[1].ToLowerInvariantLocal());
        if (domain != null)
        {
            request.DomainId = domain.Id;
            request.FullName = request.Email;
            return await PostAsync<MailUser>(hostInfo, "api/v1/User", request).ConfigureAwait(false);
        }

        return await PostAsync<MailUser>(hostInfo, "api/v1/Email", request).ConfigureAwait(false);
    }

    public async Task<MailUser> ChangePasswordAsync(CreateEmailRequest request, WebHostInfo hostInfo)
        => await PostAsync<MailUser>(hostInfo, "api/v1/Email/ChangePassword", request).ConfigureAwait(false);

    /// <summary>
    /// The delete runs to completion before the method returns, so the task that comes back is
    /// already finished. An exception from Delete surfaces synchronously instead of through the
    /// task.
    /// </summary>
    public Task DeleteAsync(string email, WebHostInfo hostInfo)
    {
        Delete(hostInfo, $"api/v1/Email?email={Uri.EscapeDataString(email ?? string.Empty)}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// method check exists email or not
    /// </summary>
    /// <param name="email">email for check</param>
    /// <param name="hostInfo">host </param>
    /// <returns>result is the email be exists or not</returns>
    public Task<bool> IsExistsAsync(string email, WebHostInfo hostInfo)
        => Task.FromResult(Get<ResponseExists>(hostInfo, $"api/v1/Email/IsExists?email={Uri.EscapeDataString(email ?? string.Empty)}")?.IsExists ?? false);

    public async Task<MailForwarding> AddAliasAsync(MailForwarding forwarding, WebHostInfo hostInfo)
    {
        return await PostAsync<MailForwarding>(hostInfo, "api/v1/Email/AddAlias", forwarding).ConfigureAwait(false);
    }

    public Task DeleteAliasAsync(string alias, WebHostInfo hostInfo)
    {
        Delete(hostInfo, $"api/v1/Email/Alias?alias={Uri.EscapeDataString(alias ?? string.Empty)}");
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The reply is awaited only so the call completes, then discarded. The body is an anonymous
    /// object whose Alias and NewAlias properties carry the two values.
    /// </summary>
    public async Task ChangeAliasAsync(string alias, string newAlias, WebHostInfo hostInfo)
    {
        await PostAsync<MailForwarding>(hostInfo, "api/v1/Email/ChangeAlias", new
        {
            Alias = alias,
            NewAlias = newAlias
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns whatever the API sends back, read as a ChangeEmailRequest.
    /// </summary>
    public async Task<ChangeEmailRequest> ChangeEmailAsync(ChangeEmailRequest request, WebHostInfo hostInfo)
        => await PostAsync<ChangeEmailRequest>(hostInfo, "api/v1/Email/ChangeEmail", request).ConfigureAwait(false);

    /// <summary>
    /// The lookup goes by rewrite target, with the escaped address as the query value, and the
    /// result is a list of entries.
    /// </summary>
    public List<ApiCanonicalName> GetCanonicalNames(string email, WebHostInfo hostInfo) =>
        Get<List<ApiCanonicalName>>(hostInfo, $"api/v1/CanonicalName/GetByRewriteTo?rewriteTo={Uri.EscapeDataString(email ?? string.Empty)}");

    public async Task<ApiCanonicalName> AddCanonicalName(AddCanonicalNameRequest request, WebHostInfo hostInfo)
        => await PostAsync<ApiCanonicalName>(hostInfo, "api/v1/CanonicalName", request).ConfigureAwait(false);

    public void DeleteCanonicalName(int type, string canonicalName, WebHostInfo hostInfo)
    {
        // Экранируем canonicalName для безопасной передачи в URL (важно: EscapeUriString устарел и не кодирует '&', '+', '=')
        var escapedName = Uri.EscapeDataString(canonicalName ?? string.Empty);
        // The integer type goes out as canonicalNameType and the escaped name as originalEmail, so
        // the two values together select the entry to delete.
        Delete(hostInfo, $"api/v1/CanonicalName?canonicalNameType={type}&originalEmail={escapedName}");
    }
}
