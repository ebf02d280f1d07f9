/*
 * Lists UIds to import with LDAP settings and a customer id; UIds is null until set, and loading
 * subordinates defaults to false.
 */
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Messages;

public sealed class ImportSigleUserMessage
{
    public List<string> UIds { get; set; } = default!;

    public LdapSettingsModel Settings { get; set; } = default!;

    public int CustomerId { get; set; } = default!;

    public bool IsLoadSubordinates { get; set; } = false;

    public long? TaskId { get; set; }
}
