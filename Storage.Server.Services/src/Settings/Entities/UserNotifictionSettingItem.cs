using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Settings.Entities;
/// <summary>
/// Настройка уведомления пользователя по типу
/// </summary>
public sealed class UserNotifictionSettingItem
{
    /// <summary>
    /// Тип уведомления
    /// </summary>
    public UserNotificationType NotificationType { get; set; }
    /// <summary>
    /// Тип способа получения уведомления
    /// </summary>
    public NotificationEnableType NotificationEnableType { get; set; }
    /// <summary>
    /// Тип ресурса
    /// </summary>
    public NotificationSource Source { get; set; }
}
