/*
 * Transfer shape for one events subscription: its owner, the event code it tracks, how often and
 * through which channels notifications go, and which entities it covers.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

public sealed class EnititiesEventsSubscriptionDto
{
    public long Id { get; set; }

    public bool IsEnabled { get; set; }

    public long OwnerId { get; set; }

    public int EventType { get; set; }

    public EntitiesEventsSubsctiptionNotificationPeriods EnititiesEventsSubscriptionType { get; set; }

    /// <summary>
    /// This is a flags value, so one subscription can combine Bell and Email, giving 3.
    /// </summary>
    public NotificationChannels NotificationChannels { get; set; }

    public TimeOnly? NotificationTime { get; set; }

    public NotificationDays NotificationDays { get; set; }

    public MonthlyNotificationPeriods MonthlyNotificationPeriod { get; set; }

    public SubscriptionNotificationsWindowStatuses Status { get; set; }

    public DateTime? HandledAt { get; set; }

    /// <summary>
    /// The null! initializer only silences nullable warnings; the collection stays null until a
    /// caller assigns it.
    /// </summary>
    public ICollection<SubscribedEntityDto> SubscribedEntities { get; set; } = null!;
}
