using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails.EmailServers;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// The members of the integration that the SSH scripts of the mail server (/script/*.sh) do not cover: groups,
/// LDAP settings, canonical names and OAuth 2.0 settings are kept by the API integration only, so over SSH they
/// are refused as a bad request.
/// </summary>
public sealed partial class SshEmailServerIntegrationService
{
    public void AddGroup(string groupEmail, List<string> userEmails, UserEmail userEmail) => throw NotOverSsh(nameof(AddGroup));

    public void DeleteFromGroup(string groupEmail, List<string> userEmails, UserEmail userEmail) => throw NotOverSsh(nameof(DeleteFromGroup));

    public void SaveLdapSettings(LdapSettingsModel settings, UserEmail userEmail) => throw NotOverSsh(nameof(SaveLdapSettings));

    public List<string> GetCanonicalNames(UserEmail userEmail) => throw NotOverSsh(nameof(GetCanonicalNames));

    public void AddCanonicalName(UserEmail userEmail, string canonicalName) => throw NotOverSsh(nameof(AddCanonicalName));

    public void DeleteCanonicalName(UserEmail userEmail, string canonicalName) => throw NotOverSsh(nameof(DeleteCanonicalName));

    public ApiAuth20Settings SaveApiAuth20Settings(SaveAuthClientRequest saveAuthClientRequest) => throw NotOverSsh(nameof(SaveApiAuth20Settings));

    private static ApiException NotOverSsh(string operation) =>
        new(ApiStatusCode.BadRequest, $"{operation} is not available for a mail server integrated over SSH");
}
