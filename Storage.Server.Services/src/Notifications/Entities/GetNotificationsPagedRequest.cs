using Storage.Server.Services.Common;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
///     Запрос списка пользовательских уведомлений
/// </summary>
public sealed class GetNotificationsPagedRequest : BasePagedRequest
{
    /// <summary>
    /// Признак, получения всех уведомлений
    /// </summary>
    public bool IsAll { get; set; }
}
