/*
 * Holds cleanup bookkeeping for one directory: its id and type plus three nullable timestamps,
 * each of which stays null until it is set.
 */
using System;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DirectoryCleanupState
    {
        public long DirectoryId { get; set; }

        public DirectoryType DirectoryType { get; set; }

        public DateTime? LastCleanupAt { get; set; }

        public DateTime? OldestItemAt { get; set; }

        public DateTime? LastScheduledAt { get; set; }
    }
}
