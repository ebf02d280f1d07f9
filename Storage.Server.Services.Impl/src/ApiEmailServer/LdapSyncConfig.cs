/*
 * Sync configuration tied to a server by LdapServerId and returned by the active-configs lookup.
 * Scope defaults to "subtree", and the nested LdapServer is optional.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class LdapSyncConfig
{
    public long Id { get; set; }
    public long LdapServerId { get; set; }
    public string Name { get; set; }
    public string BaseDN { get; set; }
    public string SearchFilter { get; set; }
    public string UserLoginMask { get; set; }
    public string AdminGroupDN { get; set; }
    public int Priority { get; set; }
    public LdapSyncConfigStatus Status { get; set; }
    public string Author { get; set; }
    public long AuthorId { get; set; }
    public DateTime? Timestamp { get; set; }
    public string Scope { get; set; } = "subtree";
    public LdapServer? LdapServer { get; set; }
    public bool AuthOnly { get; set; }
}
