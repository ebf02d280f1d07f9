/*
 * Possible notification states, each pinned to an explicit integer from 0 to 3.
 */
namespace Storage.Server.Dal.Notifications.Entities;

public enum NotificationState
{
    Default = 0, Processed = 1, Read = 2, Deleted = 3
}
