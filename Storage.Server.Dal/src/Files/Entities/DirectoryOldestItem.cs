/*
 * Pairs a directory id with the nullable timestamp of its oldest item.
 */
using System;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DirectoryOldestItem
    {
        public long DirectoryId { get; set; }

        public DateTime? OldestItemAt { get; set; }
    }
}
