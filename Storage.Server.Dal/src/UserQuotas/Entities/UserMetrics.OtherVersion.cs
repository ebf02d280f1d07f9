namespace Storage.Server.Dal.UserQuotas.Entities;

public sealed class UserMetrics
{
    /// <summary>
    ///  Поле не заполняется при SetUserMetricsAsync(), так как при формировании запроса id = 0 (значение по умолчанию для типа long).
    ///  Так же метод SetUserMetricsAsync используется в репозитории для добавления и обновления сразу нескольких элементов (большое количество) для уменьшения количества запросов к БД, 
    ///  метод может обработать в одном запросе 15_000 элементов.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Counts are int here but long in CustomerQuotaMetrics, which sums many users.
    /// </summary>
    public long UserId { get; set; }

    public int FilesCount { get; set; }

    public int DocumentsCount { get; set; }

    public long UsedMemory { get; set; }

    /// <summary>
    /// Id квоты идет только при вычислении метрик пользователя по квотам.
    /// </summary>
    public long? QuotaId { get; set; }
}
