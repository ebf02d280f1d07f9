/*
 * Names a manager by ManagerDn, with the LDAP settings and customer id to use.
 */
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Messages;

public sealed class ImportUserManagerMessage
{
    public LdapSettingsModel Settings { get; set; } = default!;

    public string ManagerDn { get; set; } = default!;

    public int CustomerId { get; set; }
}
