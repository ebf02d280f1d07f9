using Storage.Server.Contracts.Notifications;
using NotificationState = Storage.Server.Dal.Notifications.Entities.NotificationState;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// A stored notification as the notification service hands it on (Mappings/NotificationExt.cs fills it,
/// 006 Extensions/NotificationExtensions.cs turns it into the response model). Message is the parsed JSON.
/// </summary>
public sealed class NotificationDataModel
{
    public long Id { get; set; }
    public NotificationType Type { get; set; }
    public string Title { get; set; }
    public string Text { get; set; }

    /// <summary>
    /// The stored JSON message parsed into a token tree; null when none was stored.
    /// </summary>
    public object Message { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public NotificationState State { get; set; }

    /// <summary>
    /// UTC; the mapping time when the stored notification had none.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
