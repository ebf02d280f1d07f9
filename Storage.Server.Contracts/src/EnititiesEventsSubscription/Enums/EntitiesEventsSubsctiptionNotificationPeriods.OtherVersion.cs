/*
 * Notification frequency for a subscription, from immediate delivery up to once a month.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

public enum EntitiesEventsSubsctiptionNotificationPeriods
{
    Immediately = 0,

    Daily = 1,

    Weekly = 2,

    Monthly = 3
}
