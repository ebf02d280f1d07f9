/*
 * Binds a quota to an entity identified by its type and id.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserQuotas.Entities;

public class QuotaEntityRelation
{
    public long QuotaId { get; set; }
    public EntityTypes EntityType { get; set; }
    public long EntityId { get; set; }
}
