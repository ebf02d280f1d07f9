/*
 * Declares operations against a mail server integration: mailbox accounts, passwords, aliases,
 * domains, groups, canonical names, LDAP and API auth settings, and existence and password checks.
 * Most calls take a UserEmail record, and many report their outcome as a bool.
 */
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails.Entities;
using System.Collections.Generic;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Contracts.Emails.EmailServers;

namespace Storage.Server.Services.Emails;

public interface IEmailServerIntegrationService
{
    EmailServerIntegrationType GetIntegrationType(UserEmail email);

    void CheckIntegration(EmailServerIntegrationSettings item);
    bool AddEmailCheckExists(string email, string password, UserEmail userEmail);
    bool AddEmail(string email, string password, UserEmail userEmail);
    bool RemoveEmail(string email, UserEmail userEmail);
    bool ChangePassword(string password, UserEmail userEmail);
    bool ChangeEmail(string email, string newEmail, UserEmail userEmail);
    bool CreateAlias(string alias, string email, UserEmail userEmail);
    bool ChangeAlias(string alias, string newAlias, UserEmail userEmail);
    bool DeleteAlias(string alias, UserEmail userEmail);
    bool HasIntegrationSetup(UserEmail userEmail);
    /// <summary>
    /// This overload takes an email server instead of a mailbox record.
    /// </summary>
    bool HasIntegrationSetup(EmailServer server);
    /// <summary>
    /// Takes a count and an offset, a query string, and server and customer ids.
    /// </summary>
    IEnumerable<string> GetAllDomains(int count, int offset, string query, long serverId, int customerId);
    IEnumerable<string> CreateDomain(string domain, UserEmail userEmail);
    bool DeleteDomain(string domain, UserEmail userEmail);
    /// <summary>
    /// Follows the Try pattern: the bool result and the out list of records come back together.
    /// </summary>
    bool TryGetMXRecords(string domain, UserEmail user, out List<string> records);
    EmailExistsStatus CheckEmailExists(UserEmail userEmail);
    void AddGroup(string groupEmail, List<string> userEmails, UserEmail userEmail);
    void DeleteFromGroup(string groupEmail, List<string> userEmails, UserEmail userEmail);
    void SaveLdapSettings(LdapSettingsModel settings, UserEmail userEmail);
    List<string> GetCanonicalNames(UserEmail userEmail);
    void AddCanonicalName(UserEmail userEmail, string canonicalName);
    void DeleteCanonicalName(UserEmail userEmail, string canonicalName);
    ApiAuth20Settings SaveApiAuth20Settings(SaveAuthClientRequest saveAuthClientRequest);
    bool CheckPassword(UserEmail userEmail, string password);
}
