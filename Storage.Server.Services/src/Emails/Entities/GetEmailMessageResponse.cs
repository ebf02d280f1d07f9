using Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Ответ метода запроса писем из указанной папки.
    /// </summary>
    public sealed class GetEmailMessageResponse
    {
        /// <summary>
        /// Идентификатор запрошенной папки.
        /// </summary>
        public long FolderId { get; set; }

        /// <summary>
        /// Массив писем запрошенной папки.
        /// </summary>
        public List<EmailMessage> Items { get; set; }

        /// <summary>
        /// Общее число писем в папке.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Общее число писем в папке без отметки \Seen.
        /// </summary>
        public long UnreadCount { get; set; }
    }
}
