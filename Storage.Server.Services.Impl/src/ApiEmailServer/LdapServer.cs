/*
 * LDAP server settings that are posted through the with-configs save route and can also be nested
 * in a sync config. Unless they are overwritten before posting, a new instance carries the scheme
 * "ldap", AuthBind set to true, ReferralFollowing set to "never" and DefaultPassScheme set to
 * "PLAIN".
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class LdapServer
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Server { get; set; }
    public int Port { get; set; }
    public string Ldap { get; set; } = "ldap";
    public bool StartTls { get; set; }
    public string AuthBindUserDn { get; set; }
    public string AuthBindUserPwd { get; set; }
    public bool AuthBind { get; set; } = true;
    public string FullNameAttribute { get; set; }
    public string StatusAttribute { get; set; }
    public bool StatusInvert { get; set; }
    public string LoginAttribute { get; set; }
    public string EmailAttribute { get; set; }
    public string UidAttribute { get; set; }
    public long? StatusMapRuleId { get; set; }
    public LdapServerStatus Status { get; set; }
    public string Author { get; set; }
    public long AuthorId { get; set; }
    public DateTime? Timestamp { get; set; }
    public string ReferralFollowing { get; set; } = "never";
    public string DefaultPassScheme { get; set; } = "PLAIN";
}
