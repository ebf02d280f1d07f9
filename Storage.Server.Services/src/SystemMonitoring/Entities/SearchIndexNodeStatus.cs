namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// State of a search index on one search node.
    /// </summary>
    public sealed class SearchIndexNodeStatus
    {
        /// <summary>
        /// Node number, from 1.
        /// </summary>
        public int Node { get; set; }
        /// <summary>
        /// The node answered.
        /// </summary>
        public bool IsAvailable { get; set; }
        /// <summary>
        /// The index is loaded on the node.
        /// </summary>
        public bool IsReady { get; set; }
        /// <summary>
        /// The index exists on the node.
        /// </summary>
        public bool Exists { get; set; }
        /// <summary>
        /// Index information the node reported, as JSON.
        /// </summary>
        public string InfoJson { get; set; }
        /// <summary>
        /// Error text when the node could not be asked.
        /// </summary>
        public string Error { get; set; }
    }
}
