using Storage.Server.Contracts;

namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Связь квоты с сущностью
/// </summary>
public class QuotaEntityRelation
{
    /// <summary>
    /// Id квоты
    /// </summary>
    public long QuotaId { get; set; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Id сущности
    /// </summary>
    public long EntityId { get; set; }
}
