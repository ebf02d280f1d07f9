/*
 * Per-user subscription settings: an on/off switch, the aggregation window length, and one allowed
 * notification period, since that enum is not a flags type.
 */
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Entities;

public sealed class UsersEntitiesEventsSubscriptionSetting
{
    public bool IsEnabled { get; set; }

    public NotificationAggregationWindowPeriods NotificationAggregationWindow { get; set; }

    public EntitiesEventsSubsctiptionNotificationPeriods AllowedSubscriptionPeriods { get; set; }
}
