using System.Collections.Generic;

namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// State of one search index on every search node.
    /// </summary>
    public sealed class SearchIndexStatus
    {
        public string Key { get; set; }
        public string IndexName { get; set; }
        public List<SearchIndexNodeStatus> Nodes { get; set; }
    }
}
