using System;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Диапазон дат поиска по дате изменения и даты создания документа.
/// </summary>
public sealed class SearchDateRange
{
    private SearchDateRange(DateTime? from, DateTime? to)
    {
        From = from;
        To = to;
    }

    /// <summary>
    /// Создает диапазон дат для указанного периода даты поиска.
    /// </summary>
    /// <param name="period">Выбранный период фильтрации.</param>
    /// <param name="from">Дата начала, если выбран диапазон.</param>
    /// <param name="to">Дата окончания, если выбран диапазон.</param>
    public SearchDateRange(SearchDatePeriod period, DateTime? from = null, DateTime? to = null)
    {
        // The constructor and Resolve must give the same bounds for each period. A change to one
        // needs the same change in the other.
        var now = DateTime.UtcNow;

        switch (period)
        {
            case SearchDatePeriod.AnyTime:
                break;
            case SearchDatePeriod.Last24Hours:
                // Last24Hours starts at local midnight of the previous day, not exactly 24 hours
                // back, so the window covers 24 to 48 hours.
                From = ToUtcDayAgo(now, 1);
                break;
            case SearchDatePeriod.Last7Days:
                From = ToUtcDayAgo(now, 7);
                break;
            case SearchDatePeriod.Last30Days:
                From = ToUtcDayAgo(now, 30);
                break;
            case SearchDatePeriod.Range:
                From = from.HasValue ? ToUtcDay(DateOnly.FromDateTime(from.Value)) : null;
                // To is the start of the day after the chosen date, so it is an exclusive upper
                // bound that keeps the whole last day. For a range ending on the 5th, To is local
                // midnight of the 6th, in UTC.
                To = to.HasValue ? ToUtcDay(DateOnly.FromDateTime(to.Value)).AddDays(1) : null;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Дата и время начала диапазона в UTC.
    /// </summary>
    public DateTime? From { get; }

    /// <summary>
    /// Дата и время конца диапазона в UTC.
    /// </summary>
    public DateTime? To { get; }

    /// <summary>
    /// Возвращает значение, указывающее, что границы диапазона не заданы.
    /// </summary>
    public bool IsEmpty => !From.HasValue && !To.HasValue;

    /// <summary>
    /// Создает диапазон дат для указанного периода даты поиска.
    /// </summary>
    public static SearchDateRange Resolve(SearchDatePeriod period, DateTime? from = null, DateTime? to = null)
    {
        var now = DateTime.UtcNow;

        return period switch
        {
            SearchDatePeriod.Last24Hours => new SearchDateRange(ToUtcDayAgo(now, 1), null),
            SearchDatePeriod.Last7Days => new SearchDateRange(ToUtcDayAgo(now, 7), null),
            SearchDatePeriod.Last30Days => new SearchDateRange(ToUtcDayAgo(now, 30), null),
            SearchDatePeriod.Range => new SearchDateRange(
                from.HasValue ? ToUtcDay(DateOnly.FromDateTime(from.Value)) : null,
                to.HasValue ? ToUtcDay(DateOnly.FromDateTime(to.Value)).AddDays(1) : null),
            _ => new SearchDateRange(null, null)
        };
    }

    /// <summary>
    /// Возвращает начало календарного дня в UTC.
    /// </summary>
    public static DateTime ToUtcDay(DateOnly value)
    {
        // The date is read as local server time, so the UTC result shifts with the server time
        // zone. At UTC+3, midnight on the 5th becomes 21:00 UTC on the 4th.
        return DateTime.SpecifyKind(value.ToDateTime(TimeOnly.MinValue), DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>
    /// Возвращает UTC-границу начала дня, вычисленного от локальной даты.
    /// </summary>
    public static DateTime ToUtcDayAgo(DateTime nowUtc, int days)
    {
        // Kind is forced to Utc so that ToLocalTime converts the value even if it came in as
        // Unspecified.
        var dateTimeNow = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        DateOnly date = DateOnly.FromDateTime(dateTimeNow.ToLocalTime());
        return ToUtcDay(date.AddDays(-days));
    }
}
