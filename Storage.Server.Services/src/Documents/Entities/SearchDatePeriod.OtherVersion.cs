/*
 * Date windows a search may filter on, from any time up to an explicit range.
 */
namespace Storage.Server.Services.Documents.Entities;

public enum SearchDatePeriod
{
    AnyTime = 0,
    Last24Hours = 1,
    Last7Days = 2,
    Last30Days = 3,
    Range = 4
}
