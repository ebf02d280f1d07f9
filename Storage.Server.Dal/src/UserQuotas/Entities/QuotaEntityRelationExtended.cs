namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Связь квоты с сущностью с дополнительными сведениями
/// </summary>
public sealed class QuotaEntityRelationExtended : QuotaEntityRelation
{
    /// <summary>
    /// Наименование сущности
    /// </summary>
    public string EntityName { get; set; }

    /// <summary>
    /// Наименование квоты
    /// </summary>
    public string QuotaName { get; set; }

    /// <summary>
    /// Id владельца
    /// </summary>
    public long? OwnerId { get; set; }

    /// <summary>
    /// Размер квоты
    /// </summary>
    public long QuotaSize { get; set; }
}
