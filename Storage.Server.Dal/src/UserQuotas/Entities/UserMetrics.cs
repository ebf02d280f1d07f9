using System;

namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Метрики использования хранилища пользователем
/// </summary>
public sealed class UserMetrics
{
    /// <summary>
    /// Id записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Id пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Количество файлов
    /// </summary>
    public int FilesCount { get; set; }

    /// <summary>
    /// Количество документов
    /// </summary>
    public int DocumentsCount { get; set; }

    /// <summary>
    /// Использованная память
    /// </summary>
    public long UsedMemory { get; set; }

    /// <summary>
    /// Id квоты
    /// </summary>
    [Obsolete("Old field, use QuotaEntityRelations table", true)]
    public long? QuotaId { get; set; }
}
