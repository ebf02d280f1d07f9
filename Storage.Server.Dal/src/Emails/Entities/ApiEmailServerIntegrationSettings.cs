/*
 * These are the settings behind EmailServerIntegrationSettings.Api: login, password with a
 * separate HasPassword flag, host, optional LDAP server and sync ids, and a nested
 * ApiAuth20Settings. That nested object holds a URL, valid redirect URIs, client id, secret and an
 * optional application id.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class ApiEmailServerIntegrationSettings
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public bool HasPassword { get; set; }
        public string Host { get; set; }
        public bool HasLdapAuth { get; set; }
        public long? LdapServerId { get; set; }
        public long? LdapServerSyncId { get; set; }

        public ApiAuth20Settings ApiAuth20Settings { get; set; }
    }

    public sealed class ApiAuth20Settings
    {
        public string UrlAuth20 { get; set; }
        public ICollection<string> ValidRedirectUris { get; set; }
        public string ClientId { get; set; }
        public string Secret { get; set; }
        public int? ApplicationId { get; set; }
    }
}
