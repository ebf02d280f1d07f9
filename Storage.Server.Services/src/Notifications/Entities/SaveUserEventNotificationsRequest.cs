using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// Запрос на сохранение пользовательских настроек уведомлений
/// </summary>
public sealed class SaveUserEventNotificationsRequest
{
    /// <summary>
    /// Список уведомлений
    /// </summary>
    public List<UserEventNotificationModel> Notifications { get; set; }

    /// <summary>
    /// Пользователь - получатель уведомления
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Событие по которому подготовлено данное уведомление
    /// </summary>
    public EventDetail Event { get; set; }

}
