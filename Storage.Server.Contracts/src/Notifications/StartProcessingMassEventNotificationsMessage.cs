namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// Published when a calendar's default event notifications change: the events of the calendar are then
/// given the new defaults in batches (handled by CalendarNotificationSettingsUpdateHandler).
/// </summary>
public sealed class StartProcessingMassEventNotificationsMessage
{
    public StartProcessingMassEventNotificationsMessage()
    {
    }

    public StartProcessingMassEventNotificationsMessage(long calendarId,
        List<UserEventNotificationModel> previouseNotifications,
        List<UserEventNotificationModel> currentNotifications,
        long userId)
    {
        CalendarId = calendarId;
        PreviouseNotifications = previouseNotifications;
        CurrentNotifications = currentNotifications;
        UserId = userId;
    }

    public long CalendarId { get; set; }

    /// <summary>Default notifications of the calendar before the change (null or empty when it had none).</summary>
    public List<UserEventNotificationModel> PreviouseNotifications { get; set; }

    /// <summary>Default notifications of the calendar after the change.</summary>
    public List<UserEventNotificationModel> CurrentNotifications { get; set; }

    /// <summary>Owner of the calendar.</summary>
    public long UserId { get; set; }
}
