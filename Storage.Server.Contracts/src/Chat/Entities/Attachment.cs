/*
 * Sealed record of a stored attachment with its file name, external id, type, size and creation
 * time.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class Attachment
    {
        public long Id { get; set; }
        public string FileName { get; set; }
        public string ExternalId { get; set; }
        public string Type { get; set; }
        public long FileSize { get; set; }
        public DateTime Created { get; set; }
    }
}
