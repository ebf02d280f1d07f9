using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Contracts.Entities.Calendar;

/// <summary>
///     Настройки календаря.
/// </summary>
public sealed class CalendarSettings : Calendar
{
    /// <summary>
    ///     Идентификатор календаря.
    /// </summary>
    public long CalendarId { get; set; }

    /// <summary>
    ///     Идентификатор пользователя.
    /// </summary>
    public long UserId { get; set; }
}
