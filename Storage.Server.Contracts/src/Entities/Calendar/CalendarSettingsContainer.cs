using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Contracts.Entities.Calendar;

/// <summary>
///     Класс с настройками календаря.
/// </summary>
public sealed class CalendarSettingsContainer
{
    /// <summary>
    ///     Умолчиательные уведомления для события.
    /// </summary>
    public List<UserEventNotificationModel> DefaultEventNotifications { get; set; }
}
