/*
 * Batch list response pairing a TotalCount with a list of batch status entries.
 */
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class UserDataMigrationBatchesResponse
    {
        public int TotalCount { get; set; }
        public List<UserDataMigrationBatchStatusResponse> Batches { get; set; }
    }
}
