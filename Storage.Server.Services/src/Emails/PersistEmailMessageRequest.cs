using Storage.Server.Contracts.Entities.Email;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Набор почтовых сообщений, которые необходимо сохранить.
    /// </summary>
    public sealed class PersistEmailMessageRequest
    {
        /// <summary>
        /// Почтовые сообщения, готовые к сохранению.
        /// </summary>
        public List<EmailMessage> Items { get; set; }

        /// <summary>
        /// Источник сообщений.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Признак необходимости индексирования.
        /// </summary>
        public bool NeedIndexing { get; set; }
    }
}
