/*
 * History response pairing a TotalCount with a list of migration history items.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class UserDataMigrationHistoryResponse
    {
        public int TotalCount { get; set; }
        public List<UserDataMigrationHistoryItem> Items { get; set; }
    }
}
