/*
 * Flag set of delivery channels; Bell and Email together give 3.
 */
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

[Flags]
public enum NotificationChannels
{
    Bell = 1 << 0,
    Email = 1 << 1
}
