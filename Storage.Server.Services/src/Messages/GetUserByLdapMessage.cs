/*
 * Bundles LDAP settings and a customer, both null until assigned despite default!, with an
 * optional change date and task id.
 */
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Messages;

public sealed class GetUserByLdapMessage
{
    public LdapSettingsModel Settings { get; set; } = default!;

    public Customer Customer { get; set; } = default!;

    public DateTime? ChangeDate { get; set; }

    public long? TaskId { get; set; }
}
