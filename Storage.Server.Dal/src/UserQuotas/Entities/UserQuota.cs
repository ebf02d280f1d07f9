/*
 * Describes a quota with a name, a size, an optional customer and storage, and a default flag.
 * UserQuotaWithRelation adds the type and id of the entity the quota is bound to.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserQuotas.Entities;

public class UserQuota
{
    public long Id { get; set; }

    public string Name { get; set; }

    public long Size { get; set; }

    public int? CustomerId { get; set; }
    
    public bool IsDefault { get; set; }
    
    public long? StorageId { get; set; }
}

public sealed class UserQuotaWithRelation : UserQuota
{
    public EntityTypes EntityType { get; set; }
    
    public long EntityId { get; set; }
}
