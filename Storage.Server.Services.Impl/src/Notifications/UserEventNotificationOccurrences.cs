/*
 * Links a user's event notification to event occurrences. For each event that has a start date and
 * is not canceled, it recomputes the moment the notification would fire and compares that moment
 * with the stored NotifyAt. FindCurrent picks the moment nearest NotifyAt within 22 hours, and
 * FindNext picks the earliest moment beyond that window that is still in the future.
 */
using Storage.Server.Contracts.Notifications;
using Storage.Server.Services.Events.Entities;
using EventStatus = Storage.Server.Contracts.Events.EventStatus;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// Сопоставление пользовательских event-уведомлений с вхождениями событий.
/// </summary>
public static class UserEventNotificationOccurrences
{
    /// <summary>
    /// Допуск сопоставления notify_at уведомления с расчётным моментом уведомления вхождения.
    /// </summary>
    private static readonly TimeSpan SameOccurrenceWindow = TimeSpan.FromHours(22);

    public static DateTime GetNotifyAt(UserEventNotification notification, DateTime startDate, bool isAllDay)
    {
        ArgumentNullException.ThrowIfNull(notification);

        var interval = notification.IntervalType.ToTimeSpan(notification.IntervalCount);

        // For all-day events with AllDayInterval set, the interval is counted from midnight and
        // the result becomes that date plus AllDayInterval. For example, with a one-day interval
        // and 9 hours, an event starting on some day notifies at 09:00 the day before.
        if (notification.AllDayInterval.HasValue && isAllDay)
            return (startDate.Date - interval).Date + notification.AllDayInterval.Value;

        return startDate - interval;
    }

    public static EventDataModel? FindCurrent(
        IEnumerable<EventDataModel> events,
        UserEventNotification notification)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(notification);

        // If NotifyAt has no value, the difference is null, the comparison is false and nothing
        // matches.
        return GetActive(events, notification)
            .Where(x => (x.OccurrenceDate - notification.NotifyAt)?.Duration() < SameOccurrenceWindow)
            .OrderBy(x => (x.OccurrenceDate - notification.NotifyAt)?.Duration())
            .Select(x => x.Event)
            .FirstOrDefault();
    }

    /// <summary>
    /// Следующее вхождение: не раньше уведомлённого момента плюс допуск и позже
    /// текущего момента.
    /// </summary>
    public static EventDataModel? FindNext(
        IEnumerable<EventDataModel> events,
        UserEventNotification notification)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(notification);

        var now = DateTime.UtcNow;
        var nextAfter = notification.NotifyAt + SameOccurrenceWindow;

        // Both bounds apply to the computed notification moment, not to the event start.
        return GetActive(events, notification)
            .Where(x => x.OccurrenceDate >= nextAfter && x.OccurrenceDate > now)
            .OrderBy(x => x.OccurrenceDate)
            .Select(x => x.Event)
            .FirstOrDefault();
    }

    private static IEnumerable<(EventDataModel Event, DateTime OccurrenceDate)> GetActive(
        IEnumerable<EventDataModel> events,
        UserEventNotification notification)
    {
        // A missing IsAllDay value counts as false.
        return events
            .Where(x => x.StartDate.HasValue && x.Status != EventStatus.Canceled)
            .Select(x => (
                Event: x,
                OccurrenceDate: GetNotifyAt(notification, x.StartDate!.Value, x.IsAllDay.GetValueOrDefault())));
    }
}
