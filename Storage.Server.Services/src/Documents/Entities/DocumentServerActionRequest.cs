/*
 * Input for a server action on one document: acting user, message text, and recipients given as
 * emails or user ids.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities
{
    public sealed class DocumentServerActionRequest
    {
        public long DocumentId { get; set; }

        public string Message { get; set; }

        public List<string> Emails { get; set; }

        public List<long> UserIds { get; set; }

        public User User { get; set; }

    }
}
