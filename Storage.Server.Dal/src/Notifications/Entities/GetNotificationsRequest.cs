/*
 * Filters one user's notifications by included and excluded types, state and source, and pages
 * them with Offset and Count, with MinIdExclusive as an optional lower id bound.
 */
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Dal.Notifications.Entities;

public sealed class GetNotificationsRequest
{
    public long UserId { get; set; }
    public List<UserNotificationType> IncludeTypes { get; set; }
    public List<UserNotificationType> ExcludeTypes { get; set; }
    public List<NotificationState>    States       { get; set; }

    public int Offset { get; set; }
    public int Count  { get; set; }
    
    /// <summary>
    /// Источник уведомлений
    /// </summary>
    public NotificationSource? Source { get; set; }
    
    /// <summary>
    /// Все уведомления будут строго старше MinIdExclusive
    /// </summary>
    public long? MinIdExclusive { get; set; }
}
