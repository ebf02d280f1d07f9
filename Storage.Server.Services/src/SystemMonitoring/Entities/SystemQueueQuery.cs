namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Which queues to list.
    /// </summary>
    public sealed class SystemQueueQuery
    {
        /// <summary>
        /// How many queues at most (1 to 500), fullest first.
        /// </summary>
        public int Top { get; set; }
        /// <summary>
        /// Text the queue name contains.
        /// </summary>
        public string NameContains { get; set; }
        /// <summary>
        /// Only queues that hold messages.
        /// </summary>
        public bool OnlyNotEmpty { get; set; }
    }
}
