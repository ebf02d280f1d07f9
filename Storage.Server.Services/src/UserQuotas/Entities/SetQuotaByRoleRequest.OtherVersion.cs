/*
 * Request linking a role id to a quota id, with an IsQuotaDown flag.
 */
namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class SetQuotaByRoleRequest
{
    public long RoleId { get; set; }
    public long QuotaId { get; set; }
    public bool IsQuotaDown { get; set; }
}
