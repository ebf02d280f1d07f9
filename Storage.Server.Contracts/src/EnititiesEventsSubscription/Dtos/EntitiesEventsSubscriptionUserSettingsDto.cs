using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

/// <summary>
/// DTO настроек подписок правления.
/// </summary>
public sealed class EntitiesEventsSubscriptionUserSettingsDto
{
    /// <summary>
    /// Признак, включены ли уведомления о событиях в правлении.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Настройки подписки доступные пользователю.
    /// </summary>
    public EntitiesEventsSubsctiptionNotificationPeriods AllowedSubscriptionPeriods { get; set; }
}
