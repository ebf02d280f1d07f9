/*
 * Carries one event notification for a user, holding the event id, title, description, optional
 * icon id, notification type, optional start and end times, and the customer and user it belongs
 * to.
 */
using Storage.Server.Contracts.Chat;
using System;

namespace Storage.Server.Dal.Notifications.Entities
{
    public sealed class EventNotificationMessage
    {
        public long EventId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public long? IconId { get; set; }

        public NotificationType Type { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int CustomerId { get; set; }

        public long UserId { get; set; }
    }
}
