/*
 * Body for saving one server with its sync configs. The config list starts out as an empty list.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class LdapServerWithConfigsRequest
{
    public LdapServer LdapServerEntity { get; set; }
    public List<LdapSyncConfig> LdapSyncConfigs { get; set; } = new();
}
