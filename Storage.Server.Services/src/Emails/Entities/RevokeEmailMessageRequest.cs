using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос отзыва отправленного письма (или проверки, можно ли его отозвать) у получателей.
    /// </summary>
    public sealed class RevokeEmailMessageRequest
    {
        /// <summary>Отправленное письмо.</summary>
        public long EmailMessageId { get; set; }

        /// <summary>Адреса получателей, у которых письмо отзывается.</summary>
        public List<string> RecipientEmails { get; set; }
    }
}
