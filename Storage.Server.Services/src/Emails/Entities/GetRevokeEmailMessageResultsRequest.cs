using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Запрос результатов отзыва для отправленных писем.
    /// </summary>
    public sealed class GetRevokeEmailMessageResultsRequest
    {
        public List<long> EmailMessageIds { get; set; }
    }
}
