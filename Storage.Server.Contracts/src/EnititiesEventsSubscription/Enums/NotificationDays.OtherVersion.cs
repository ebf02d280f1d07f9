/*
 * Weekdays as bit flags; Monday with Friday gives 17, and all seven give 127.
 */
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

[Flags]
public enum NotificationDays
{
    Monday = 1,

    Tuesday = 2,

    Wednesday = 4,

    Thursday = 8,

    Friday = 16,

    Saturday = 32,

    Sunday = 64,
}
