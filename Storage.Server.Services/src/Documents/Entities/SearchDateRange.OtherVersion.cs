/*
 * Turns a search period into UTC bounds, each being the server-local start of a day converted to
 * UTC. Preset periods set only From. Range rounds From down to its day and moves To to the start
 * of the next day, so the whole last day is covered. The constructor and Resolve compute the same
 * bounds.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Services.Documents.Entities;

public sealed class SearchDateRange
{
    private SearchDateRange(DateTime? from, DateTime? to)
    {
        From = from;
        To = to;
    }

    public SearchDateRange(SearchDatePeriod period, DateTime? from = null, DateTime? to = null)
    {
        DateTime nowUtc = DateTime.UtcNow;

        switch (period)
        {
            case SearchDatePeriod.Last24Hours:
                From = ToUtcDayAgo(nowUtc, 1);
                break;
            case SearchDatePeriod.Last7Days:
                From = ToUtcDayAgo(nowUtc, 7);
                break;
            case SearchDatePeriod.Last30Days:
                From = ToUtcDayAgo(nowUtc, 30);
                break;
            case SearchDatePeriod.Range:
                From = from == null ? null : ToUtcDay(DateOnly.FromDateTime(from.Value));
                // A Range ending at any time on day D gives To as the start of day D plus one.
                To = to == null ? null : ToUtcDay(DateOnly.FromDateTime(to.Value)).AddDays(1);
                break;
        }
    }

    public DateTime? From { get; }

    public DateTime? To { get; }

    public bool IsEmpty => From == null && To == null;

    public static SearchDateRange Resolve(SearchDatePeriod period, DateTime? from = null, DateTime? to = null)
    {
        DateTime nowUtc = DateTime.UtcNow;

        switch (period)
        {
            case SearchDatePeriod.Last24Hours:
                return new SearchDateRange(ToUtcDayAgo(nowUtc, 1), null);
            case SearchDatePeriod.Last7Days:
                return new SearchDateRange(ToUtcDayAgo(nowUtc, 7), null);
            case SearchDatePeriod.Last30Days:
                return new SearchDateRange(ToUtcDayAgo(nowUtc, 30), null);
            case SearchDatePeriod.Range:
                DateTime? dateRangeFrom = from == null ? null : ToUtcDay(DateOnly.FromDateTime(from.Value));
                DateTime? dateRangeTo = to == null ? null : ToUtcDay(DateOnly.FromDateTime(to.Value)).AddDays(1);

                return new SearchDateRange(dateRangeFrom, dateRangeTo);
            case SearchDatePeriod.AnyTime:
            default:
                return new SearchDateRange(null, null);
        }
    }

    /// <summary>
    /// Reads midnight of the day as local time: at UTC+3, day D becomes 21:00 UTC on the day
    /// before.
    /// </summary>
    public static DateTime ToUtcDay(DateOnly value)
        => DateTime.SpecifyKind(value.ToDateTime(TimeOnly.MinValue), DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Takes local today minus the given days, at local midnight, in UTC. Last24Hours therefore
    /// starts at yesterday's midnight and can span up to 48 hours.
    /// </summary>
    public static DateTime ToUtcDayAgo(DateTime nowUtc, int days)
        => ToUtcDay(DateOnly.FromDateTime(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime()).AddDays(-days));
}
