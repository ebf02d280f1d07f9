/*
 * Aggregation window lengths, numbered implicitly as 0, 1 and 2.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

public enum NotificationAggregationWindowPeriods
{
    FiveMin,
    TenMin,
    FifteenMin
}
