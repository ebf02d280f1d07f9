namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Квота пользователя
/// </summary>
public class UserQuota
{
    /// <summary>
    /// Id квоты
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование квоты
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Размер квоты
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Признак квоты по умолчанию
    /// </summary>
    public bool IsDefault { get; set; }
}
