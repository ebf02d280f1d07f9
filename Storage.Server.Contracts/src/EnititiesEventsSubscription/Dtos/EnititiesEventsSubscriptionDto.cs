using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;

/// <summary>
/// DTO настройки подписки на изменения сущностей.
/// </summary>
public sealed class EnititiesEventsSubscriptionDto
{
    /// <summary>
    /// Идентификатор настройки подписки.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Признак включения настройки подписки.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Идентификатор владельца настройки подписки.
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// Тип общего уведомления для настройки подписки.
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

    /// <summary>
    /// Сущности, на которые оформлена подписка.
    /// </summary>
    public ICollection<SubscribedEntityDto> SubscribedEntities { get; set; }

    /// <summary>
    /// Сущности, которые не позволено подписывать.
    /// </summary>
    public ICollection<SubscribedEntityDto> RejectedEntities { get; set; }
}
