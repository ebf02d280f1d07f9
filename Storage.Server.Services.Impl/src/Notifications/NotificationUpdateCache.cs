/*
 * Immutable cache entries: one page of user notifications with the id of its last notification,
 * and the unread count with the read date.
 */
using Storage.Server.Services.Notifications.Entities;

namespace Storage.Server.Services.Impl.Notifications;

internal sealed class NotificationsPageCacheItem
{
    public NotificationsPageCacheItem(List<UserNotificationModel>? items, long lastNotificationId)
    {
        // A null list is stored as an empty one, so Items is never null.
        Items = items ?? new List<UserNotificationModel>(0);
        LastNotificationId = lastNotificationId;
    }

    public List<UserNotificationModel> Items { get; }
    public long LastNotificationId { get; }
}

internal sealed class NotificationCountersCacheItem
{
    public NotificationCountersCacheItem(long unreadCount, DateTime? readDate)
    {
        UnreadCount = unreadCount;
        ReadDate = readDate;
    }

    public long UnreadCount { get; }
    public DateTime? ReadDate { get; }
}
