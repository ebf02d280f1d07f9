namespace Storage.Server.Dal.SearchQueryStatistics;

/// <summary>
/// Статистика поискового запроса
/// </summary>
public sealed class SearchQueryStatistic
{
    /// <summary>
    /// Id записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Поисковый запрос
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Хэш запроса
    /// </summary>
    public string Hash { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public long CustomerId { get; set; }

    /// <summary>
    /// Количество запросов
    /// </summary>
    public long Count { get; set; }
}
