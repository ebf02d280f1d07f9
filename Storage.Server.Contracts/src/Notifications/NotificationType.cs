namespace Storage.Server.Contracts.Notifications;

/// <summary>
/// Kind of a document notification (DocumentNotificationMessage.Type, 007). No file names a value of it
/// nor the number one would carry, so no member is declared here.
/// </summary>
public enum NotificationType
{
}
