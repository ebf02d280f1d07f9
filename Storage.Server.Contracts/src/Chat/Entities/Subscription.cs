/*
 * Subscription record with name, description, int type code, optional external id and a timestamp.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class Subscription
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public long? ExternalId { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
