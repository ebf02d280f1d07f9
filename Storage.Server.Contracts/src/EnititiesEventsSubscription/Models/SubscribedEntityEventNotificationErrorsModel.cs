using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Models;

/// <summary>
/// Ошибка доставки уведомления по событию подписанной сущности.
/// </summary>
public sealed class SubscribedEntityEventNotificationErrorsModel
{
    /// <summary>
    /// Идентификатор записи ошибки доставки уведомления.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор события подписанной сущности.
    /// </summary>
    public long SubscribedEntityEventId { get; set; }

    /// <summary>
    /// Тип канала уведомлений, по которому произошла ошибка доставки.
    /// </summary>
    public NotificationChannels NotificationChannel { get; set; }

    /// <summary>
    /// Описание ошибки доставки уведомления.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Дата создания записи об ошибке доставки уведомления.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
