/*
 * Adds event notifications in bulk, updates the status of one notification by id, and sends event
 * notifications.
 */
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Services.Impl.Notifications;

public interface INotificationService
{
    void AddEventNotifications(List<EventNotification> events);

    void UpdateEventStatus(long id, EventNotificationStatus status);

    void SendEventNotifications();
}
