/*
 * Record of one failed notification delivery: the subscribed entity event, the single channel that
 * failed, the error text, and when it was logged.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

public sealed class SubscribedEntityEventNotificationErrorsModel
{
    public long Id { get; set; }

    public long SubscribedEntityEventId { get; set; }

    public NotificationChannels NotificationChannel { get; set; }

    public string ErrorMessage { get; set; }

    public DateTime CreatedAt { get; set; }
}
