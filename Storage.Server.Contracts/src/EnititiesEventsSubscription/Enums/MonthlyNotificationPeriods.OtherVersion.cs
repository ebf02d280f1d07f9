/*
 * Part of the month a monthly notification targets, with zero as Unknown.
 */
namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

public enum MonthlyNotificationPeriods
{
    Unknown = 0,

    StartMonth = 1,

    MiddleMonth = 2,

    EndMonth = 3
}
