namespace Storage.Server.Services.UserQuotas.Entities;

/// <summary>
/// Информация о квоте учреждения
/// </summary>
public sealed class CustomerQuotaInfo
{
    /// <summary>
    /// Идентификатор учреждения (0 - вся система)
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Размер квоты в байтах
    /// </summary>
    public long QuotaSize { get; set; }

    /// <summary>
    /// Размер использованного пользователями места в байтах
    /// </summary>
    public long? UsedSize { get; set; }

    /// <summary>
    /// Название учреждения
    /// </summary>
    public string Name { get; set; }
}
