namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// One batch of a user's calendar events whose notifications are to be created or updated from the
/// calendar defaults (published by CalendarNotificationSettingsUpdateHandler, handled by
/// EventsNotificationsBatchHandler).
/// </summary>
public sealed class CreateNotificationsForEventsBatchMessage
{
    /// <summary>Events that get new notifications.</summary>
    public List<EventDetailShortInfo> CreateForEvents { get; set; }

    /// <summary>Events whose notifications follow the new defaults.</summary>
    public List<EventDetailShortInfo> UpdateForEvents { get; set; }

    public long UserId { get; set; }
}
