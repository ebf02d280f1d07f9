using Storage.Server.Services.Common;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
///     Ответ на запрос листинга уведомлений
/// </summary>
public sealed class GetNotificationsPagedResponse : BasePagedResponse<UserNotificationModel>
{
    /// <summary>
    ///     Дата прочтения уведомлений
    /// </summary>
    public DateTime? ReadDate { get; set; }

    /// <summary>
    /// Количество непрочитанных уведомлений
    /// </summary>
    public long UnreadCount { get; set; }
}
