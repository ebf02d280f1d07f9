using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Квота вместе со связанной сущностью
/// </summary>
public sealed class UserQuotaWithRelation : UserQuota
{
    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Id сущности
    /// </summary>
    public long EntityId { get; set; }
}
