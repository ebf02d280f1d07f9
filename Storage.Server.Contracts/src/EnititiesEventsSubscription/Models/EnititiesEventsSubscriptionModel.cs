using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

/// <summary>
/// Настройка подписки на события сущностей (архивы и календари).
/// </summary>
public sealed class EnititiesEventsSubscriptionModel
{
    /// <summary>
    /// Идентификатор записи настройки в таблице entities_events_subscriptions.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Признак, включена ли подписка пользователя.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Идентификатор пользователя, создавшего настройку подписки.
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// Тип журнала подписки: мгновенный, ежедневный, еженедельный или ежемесячный.
    /// </summary>
    public EntitiesEventsSubsctiptionNotificationPeriods EnititiesEventsSubscriptionType { get; set; }

    /// <summary>
    /// Каналы доставки уведомлений для настройки подписки.
    /// </summary>
    public NotificationChannels NotificationChannels { get; set; }

    /// <summary>
    /// Время отправки уведомлений для настройки подписки в формате #IsoTime.
    /// </summary>
    public TimeOnly? NotificationTime { get; set; }

    /// <summary>
    /// Дни недели для периодических уведомлений по подписке.
    /// </summary>
    public NotificationDays NotificationDays { get; set; }

    /// <summary>
    /// Периоды отправки ежемесячных уведомлений.
    /// </summary>
    public MonthlyNotificationPeriods MonthlyNotificationPeriod { get; set; }

    /// <summary>
    /// Статус исполнения настройки подписки.
    /// </summary>
    public SubscriptionNotificationsWindowStatuses Status { get; set; }

    /// <summary>
    /// Время обработки настройки подпиской.
    /// </summary>
    public DateTime? HandledAt { get; set; }
}
