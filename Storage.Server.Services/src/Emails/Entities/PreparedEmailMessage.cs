using Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Результат подготовки отправляемого письма.
    /// </summary>
    public sealed class PreparedEmailMessage
    {
        /// <summary>
        /// Создает результат подготовки письма.
        /// </summary>
        public PreparedEmailMessage(
            EmailMessage message,
            IReadOnlyCollection<long> createdFileIds)
        {
            // CreatedFileIds lists the files made while preparing the message. They can be found
            // again this way if the send is abandoned.
            Message = message;
            CreatedFileIds = createdFileIds;
        }

        /// <summary>
        /// Подготовленное почтовое сообщение.
        /// </summary>
        public EmailMessage Message { get; }

        /// <summary>
        /// Файлы, созданные при подготовке письма.
        /// </summary>
        public IReadOnlyCollection<long> CreatedFileIds { get; }
    }
}
