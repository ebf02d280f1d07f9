/*
 * Stored form of an events subscription, with the same scalar fields as the subscription DTO but
 * no entity list; subscribed entities are kept as separate records that point back through their
 * subscription id.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using System;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

public sealed class EnititiesEventsSubscriptionModel
{
    public long Id { get; set; }

    public bool IsEnabled { get; set; }

    public long OwnerId { get; set; }
    
    public int EventType { get; set; }

    public EntitiesEventsSubsctiptionNotificationPeriods EnititiesEventsSubscriptionType { get; set; }

    public NotificationChannels NotificationChannels { get; set; }

    /// <summary>
    /// Null means no time of day is set.
    /// </summary>
    public TimeOnly? NotificationTime { get; set; }

    public NotificationDays NotificationDays { get; set; }

    public MonthlyNotificationPeriods MonthlyNotificationPeriod { get; set; }
    
    public SubscriptionNotificationsWindowStatuses Status { get; set; }

    public DateTime? HandledAt { get; set; }
}
