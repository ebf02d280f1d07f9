namespace Storage.Server.Controllers.Common
{
    using Storage.Server.Contracts.Notifications;

    /// <summary>
    /// Отметка уведомления.
    /// </summary>
    public class NotificationMark
    {
        /// <summary>
        /// Состояение.
        /// </summary>
        public NotificationState State { get; set; }

        /// <summary>
        /// Идишник.
        /// </summary>
        public long? Id { get; set; }
    }
}
