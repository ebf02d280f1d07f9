/*
 * Holds an external link's URL with its id and creation time.
 */
using System;

namespace Storage.Server.Contracts.Entities
{
    public sealed class ExternalLinkDocuments
    {
        public long Id { get; set; }
        public string Url { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
