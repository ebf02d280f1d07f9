/*
 * Carries a file list query: search text, optional ids, the requesting User, an offset and count,
 * and optional sorting.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class GetFileListOptions
    {
        public string Query { get; set; }
        public List<long> Ids { get; set; }
        public User User { get; set; }
        public long Offset { get; set; }
        public long Count { get; set; }
        public int? SortOrder { get; set; }
        public string SortField { get; set; }
    }
}
