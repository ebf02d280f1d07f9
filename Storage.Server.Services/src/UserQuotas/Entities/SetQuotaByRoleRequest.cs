/*
 * Requests that a quota be set for a role by ids, with an IsQuotaDown flag.
 */
namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class SetQuotaByRoleRequest
{
    public long RoleId { get; set; }

    public long QuotaId { get; set; }
    
    public bool IsQuotaDown { get; set; }
}
