using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using GetNotificationsRequest = Storage.Server.Dal.Notifications.Entities.GetNotificationsRequest;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// User notifications, their links to users and the users' read dates.
/// </summary>
public interface INotificationRepository
{
    /// <summary>
    /// Inserts the notifications and writes the new ids back into them.
    /// </summary>
    List<NotificationInfo> Save(List<NotificationInfo> items);

    /// <summary>
    /// Links each notification to each target user; returns the ids of the links.
    /// </summary>
    List<long> Link(List<NotificationInfo> items, List<UserNotificationTarget> targetUsers);

    /// <summary>
    /// Records a reply notification once per reaction; null when it was already recorded.
    /// </summary>
    long? SaveReaction(NotificationInfo notification, UserNotificationTarget targetUser, string reactionId, long eventId);

    IEnumerable<UserNotificationInfo> GetNotifications(GetNotificationsRequest request);

    List<NotificationInfo> Get(User user, int offset, int count);

    List<NotificationInfo> GetUnread(User user, DateTime? readDate);

    DateTime? GetReadDate(User user);

    /// <summary>
    /// Sets the state of one notification of the user, or of all of them when id is null.
    /// </summary>
    void MarkAsRead(long userId, long? id, NotificationState state);

    void UpdateReadDate(long userId, DateTime date);

    DateTime? GetReadDate(long userId);

    long GetCountByStatus(NotificationState state, NotificationSource? source, long userId);

    void Delete(List<long> ids);

    void DeleteOldNotifications(DateTime from);

    void UpdateReadDate(User user, DateTime? date);
}
