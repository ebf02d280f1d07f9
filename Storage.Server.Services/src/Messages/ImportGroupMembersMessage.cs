/*
 * Pairs a role assignment with LDAP settings and an optional task id; Role and Settings stay null
 * until set.
 */
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Messages;

public sealed class ImportGroupMembersMessage
{
    public AdminAddRoleToUser Role { get; set; } = default!;

    public LdapSettingsModel Settings { get; set; } = default!;

    public long? TaskId { get; set; }
}
