using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Emails.Entities;
using System;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Данные контрпредложения по переносу события для формирования уведомления.
    /// </summary>
    public sealed class EventCounterNotificationData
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

        /// <summary>
        /// Предложенное участником новое время начала события.
        /// </summary>
        public DateTime ProposedStart { get; set; }

        /// <summary>
        /// Предложенное участником новое время окончания события.
        /// </summary>
        public DateTime ProposedEnd { get; set; }

        /// <summary>
        /// Комментарий автора контрпредложения.
        /// </summary>
        public string Comment { get; set; }
    }
}
