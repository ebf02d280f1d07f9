namespace Storage.Server.Dal.Notifications;

/// <summary>
/// State of an event e-mail notification, stored as an integer in "EventNotifications"."Status".
/// Wait, Default and Created are the names other pieces of the code give to the first state.
/// </summary>
public enum EventNotificationStatus
{
    Waiting = 0,
    Wait = Waiting,
    Default = Waiting,
    Created = Waiting,
    Processing = 1,
    Sent = 2,
    Error = 3,
    Ignored = 4,
    Deleted = 5,
    Revoked = 6,
    FinalSmtpSendSuccess = 7,
    FinalSmtpSendSkipped = 8
}
