/*
 * Carries a list of ExportUserNotification items; the list is null until a caller assigns it.
 */
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ExportUserNotificationMessage
{
    public List<ExportUserNotification> Notifications { get; set; }
}
