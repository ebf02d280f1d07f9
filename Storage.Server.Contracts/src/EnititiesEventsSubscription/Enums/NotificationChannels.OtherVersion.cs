/*
 * Delivery channels as bit flags, so Bell with Email gives 3.
 */
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

[Flags]
public enum NotificationChannels
{
    Bell = 1,

    Email = 2
}
