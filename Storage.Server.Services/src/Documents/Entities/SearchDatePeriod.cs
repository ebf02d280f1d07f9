namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Быстрый выбор периода поиска по дате создания.
/// </summary>
public enum SearchDatePeriod
{
    /// <summary>
    /// Всё время.
    /// </summary>
    AnyTime,

    /// <summary>
    /// Последние 24 часа.
    /// </summary>
    Last24Hours,

    /// <summary>
    /// Последние 7 дней.
    /// </summary>
    Last7Days,

    /// <summary>
    /// Последние 30 дней.
    /// </summary>
    Last30Days,

    /// <summary>
    /// Произвольный диапазон дат.
    /// </summary>
    Range
}
