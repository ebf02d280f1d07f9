/*
 * Flag set of weekdays with one bit per day, Monday at bit 0.
 */
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

[Flags]
public enum NotificationDays
{
    Monday = 1 << 0,
    Tuesday = 1 << 1,
    Wednesday = 1 << 2,
    Thursday = 1 << 3,
    Friday = 1 << 4,
    Saturday = 1 << 5,
    Sunday = 1 << 6,

    /// <summary>
    /// Sum of the five weekday bits: 1+2+4+8+16 = 31.
    /// </summary>
    WorkDays = Monday | Tuesday | Wednesday | Thursday | Friday,

    /// <summary> No day flagged (EntityEventsNotificationDispatcher) </summary>
    None = 0
}
