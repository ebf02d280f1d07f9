/*
 * Contract for e-mail server operations, grouped into domains, mail users, LDAP servers,
 * mailboxes, aliases, address changes and canonical names. Domain, mail user and LDAP calls are
 * synchronous, while mailbox, alias and address-change calls return tasks; canonical-name calls
 * mix both. Every member takes a WebHostInfo for the calling host.
 */
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Web;

namespace Storage.Server.Services.Impl.ApiEmailServer;

public interface IEmailServiceProxy
{
    #region Domains
    
    IEnumerable<ApiEmailDomain> GetAllDomains(int offset, int count, string like, WebHostInfo hostInfo);

    void DeleteDomain(string domain, WebHostInfo hostInfo);
    
    /// <summary>
    /// Returns object, unlike GetAllDomains, which yields typed ApiEmailDomain items.
    /// </summary>
    object CreateDomain(string domain, WebHostInfo hostInfo);

    #endregion

    #region MailUsers

    MailUser Save(MailUser mailUser, WebHostInfo hostInfo);
    
    MailUser Get(string login, long domainId, WebHostInfo hostInfo);
    
    IEnumerable<MailUser> GetAll(MailUserRequest request, WebHostInfo hostInfo);

    void Delete(long id, WebHostInfo hostInfo);
    
    MailUser GetByEmail(string email, WebHostInfo hostInfo);
    
    #endregion
    
    #region LdapServers

    LdapServer SaveLdapServer(LdapServerWithConfigsRequest request, WebHostInfo hostInfo);
    
    /// <summary>
    /// Takes the LDAP server id and returns that server's sync configurations as a List.
    /// </summary>
    List<LdapSyncConfig> GetLdapSyncConfig(long serverId, WebHostInfo hostInfo);
    
    #endregion
    
    #region Email

    /// <summary>
    /// The same CreateEmailRequest type feeds both mailbox creation here and the password change
    /// below.
    /// </summary>
    Task<MailUser> SaveAsync(CreateEmailRequest request, WebHostInfo hostInfo);

    Task<MailUser> ChangePasswordAsync(CreateEmailRequest request, WebHostInfo hostInfo);

    Task DeleteAsync(string email, WebHostInfo hostInfo);
    
    Task<bool> IsExistsAsync(string email, WebHostInfo hostInfo);

    #endregion

    #region Alias

    Task<MailForwarding> AddAliasAsync(MailForwarding forwarding, WebHostInfo hostInfo);

    Task DeleteAliasAsync(string alias, WebHostInfo hostInfo);

    Task ChangeAliasAsync(string alias, string newAlias, WebHostInfo hostInfo);

    #endregion

    #region Change Email

    Task<ChangeEmailRequest> ChangeEmailAsync(ChangeEmailRequest request, WebHostInfo hostInfo);

    #endregion

    #region CanonicalName

    List<ApiCanonicalName> GetCanonicalNames(string email, WebHostInfo hostInfo);
    
    Task<ApiCanonicalName> AddCanonicalName(AddCanonicalNameRequest request, WebHostInfo hostInfo);

    void DeleteCanonicalName(int type, string canonicalName, WebHostInfo hostInfo);

    #endregion

}
