/*
 * Group record that is saved, fetched by id or external id, and listed through the group
 * endpoints. Mda, Mta, Storage, MailShares and GroupMailRelations are typed as object, so their
 * contents pass through untyped, while MailForwarding is a typed list.
 */
namespace Storage.Server.Services.Impl.ApiEmailServer;

public sealed class EmailServerGroup
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? ExternalId { get; set; }
    public long? DomainId { get; set; }
    public string? DomainName { get; set; }
    public long? LdapSyncConfigId { get; set; }
    public string? LdapUserFilter { get; set; }
    public EmailGroupType Type { get; set; }
    /// <summary>
    /// Defaults to true, so a new instance that is posted without setting this property sends true.
    /// </summary>
    public bool AllowAllSenders { get; set; } = true;
    public CommonSettingsStatus Status { get; set; }
    public long? MdaServerId { get; set; }
    public long? MtaServerId { get; set; }
    public long? MailUserId { get; set; }
    public DateTime? Timestamp { get; set; }
    public object? Mda { get; set; }
    public object? Mta { get; set; }
    public object? Storage { get; set; }
    public long? LdapServerId { get; set; }
    public string? LdapServerName { get; set; }
    public string? LdapSyncConfigName { get; set; }
    public string? LdapServerServer { get; set; }
    public List<object>? MailShares { get; set; }
    public List<MailForwarding>? MailForwarding { get; set; }
    public List<object>? GroupMailRelations { get; set; }
}
