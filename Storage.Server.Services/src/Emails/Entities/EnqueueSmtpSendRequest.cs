using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Модель запроса отправки письма.
    /// </summary>
    public sealed class EnqueueSmtpSendRequest
    {
        /// <summary>
        /// Тип отправляемого сообщения.
        /// </summary>
        public EmailMessageSendType Type { get; set; }

        /// <summary>
        /// Идентификатор почтового сообщения.
        /// </summary>
        public long EmailId { get; set; }

        /// <summary>
        /// Идентификатор клиента, для которого производится отправка сообщения.
        /// </summary>
        public long? CustomerId { get; set; }

        /// <summary>
        /// Идентификаторы участников.
        /// </summary>
        public long[] ParticipantIds { get; set; }
    }
}
