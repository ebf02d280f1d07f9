using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Данные ответ участника события для формировании уведомления.
    /// </summary>
    public class EventResponseData
    {
        /// <summary>
        /// Событие.
        /// </summary>
        public EventDetail Event { get; set; }

        /// <summary>
        /// Email-аккаунт получателя уведомления.
        /// </summary>
        public UserEmail Email { get; set; }

        /// <summary>
        /// Организатор события.
        /// </summary>
        public Contact Organizer { get; set; }

    }
}
