/*
 * Links one category to one entity, identified by id and entity type, with the link's owner and
 * timestamp.
 */
using System;

namespace Storage.Server.Contracts.Categories
{
    public sealed class CategoryEntityLink
    {
        public Int64 CategoryId { get; set; }

        public Int64 EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public Int64 OwnerId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
