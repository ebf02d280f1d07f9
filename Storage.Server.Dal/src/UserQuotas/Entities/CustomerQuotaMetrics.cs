namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Метрики использования квоты арендатором
/// </summary>
public sealed class CustomerQuotaMetrics
{
    /// <summary>
    /// Id арендатора
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Количество файлов
    /// </summary>
    public long FilesCount { get; set; }

    /// <summary>
    /// Количество документов
    /// </summary>
    public long DocumentsCount { get; set; }

    /// <summary>
    /// Использованная память
    /// </summary>
    public long UsedMemory { get; set; }
}
