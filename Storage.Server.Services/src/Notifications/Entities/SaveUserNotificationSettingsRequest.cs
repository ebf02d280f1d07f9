using Storage.Server.Services.Settings;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// Запрос на сохранение пользовательских настроек уведомлений
/// </summary>
public sealed class SaveUserNotificationSettingsRequest
{
    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Список настроек
    /// </summary>
    public List<UserNotificationSettingItem> Items { get; set; }

}
