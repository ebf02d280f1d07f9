/*
 * Adds the entity name, the quota name, an optional owner and the quota size to a quota–entity
 * link.
 */
namespace Storage.Server.Dal.UserQuotas.Entities;

public sealed class QuotaEntityRelationExtended : QuotaEntityRelation
{
    public string EntityName { get; set; }
    public string QuotaName { get; set; }
    public long? OwnerId { get; set; }
    public long QuotaSize { get; set; }
}
