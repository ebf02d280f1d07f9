/*
 * Pairs a Subject string with an optional numeric SubjectId that may be null.
 */
namespace Storage.Server.Contracts.Notifications
{
    public class BaseUserNotificationParameters
    {
        public string Subject { get; set; }

        public long? SubjectId { get; set; }
    }
}
