using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Entities;

/// <summary>
/// Настройки уведомлений о событиях в сущностях.
/// </summary>
public sealed class UsersEntitiesEventsSubscriptionSetting
{
    /// <summary>
    /// Признак, включены ли уведомления о событиях в сущностях.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Окно времени, за которое объединяются уведомления о сущностях.
    /// </summary>
    public NotificationAggregationWindowPeriods NotificationAggregationWindow { get; set; }

    /// <summary>
    /// Настройки подписок в сущностях, доступные пользователю.
    /// </summary>
    public EntitiesEventsSubsctiptionNotificationPeriods AllowedSubscriptionPeriods { get; set; }

    /// <summary>
    /// Создаёт копию настроек уведомлений пользователя.
    /// </summary>
    /// <returns>Копия настроек уведомлений о событиях в сущностях.</returns>
    public UsersEntitiesEventsSubscriptionSetting Clone()
    {
        // Every field is a value copy, so changing the copy leaves the source unchanged.
        return new UsersEntitiesEventsSubscriptionSetting()
        {
            IsEnabled = IsEnabled,
            NotificationAggregationWindow = NotificationAggregationWindow,
            AllowedSubscriptionPeriods = AllowedSubscriptionPeriods
        };
    }
}
