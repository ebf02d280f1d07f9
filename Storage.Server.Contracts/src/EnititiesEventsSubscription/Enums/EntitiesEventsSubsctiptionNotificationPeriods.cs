/*
 * Flag set of notification periods with one bit each, so that several periods can be combined.
 */
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

[Flags]
public enum EntitiesEventsSubsctiptionNotificationPeriods
{
    Immediately = 1 << 0, 

    Daily = 1 << 1,

    Weekly = 1 << 2,

    Monthly = 1 << 3
}
