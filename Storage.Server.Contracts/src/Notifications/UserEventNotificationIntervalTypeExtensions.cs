namespace Storage.Server.Contracts.Notifications;

/// <summary> Методы расширения для <see cref="UserEventNotificationIntervalType"/> </summary>
public static class UserEventNotificationIntervalTypeExtensions
{
    /// <summary>
    /// Length of <paramref name="count"/> periods of the type, e.g. Hour with 2 gives two hours, Weeks with 1
    /// gives seven days.
    /// </summary>
    public static TimeSpan ToTimeSpan(this UserEventNotificationIntervalType intervalType, int count)
    {
        return intervalType switch
        {
            UserEventNotificationIntervalType.Minute => TimeSpan.FromMinutes(count),
            UserEventNotificationIntervalType.Hour => TimeSpan.FromHours(count),
            UserEventNotificationIntervalType.Day => TimeSpan.FromDays(count),
            UserEventNotificationIntervalType.Weeks => TimeSpan.FromDays(7 * count),
            _ => throw new ArgumentOutOfRangeException(nameof(intervalType), intervalType, null)
        };
    }
}
