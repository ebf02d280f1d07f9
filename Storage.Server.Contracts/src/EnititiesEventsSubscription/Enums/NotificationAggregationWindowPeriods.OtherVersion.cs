/*
 * Length of the notification aggregation window: five, ten or fifteen minutes.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

public enum NotificationAggregationWindowPeriods
{
    FiveMin = 0,

    TenMin = 1,

    FifteenMin = 2
}
