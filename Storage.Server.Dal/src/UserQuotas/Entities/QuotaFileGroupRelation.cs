namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Связь квоты с группой файлов
/// </summary>
public sealed class QuotaFileGroupRelation
{
    /// <summary>
    /// Id связи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id квоты
    /// </summary>
    public long QuotaId { get; set; }

    /// <summary>
    /// Id группы файлов
    /// </summary>
    public long FileGroupId { get; set; }
}
