namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Outcome of emptying a queue.
    /// </summary>
    public sealed class SystemQueuePurgeResult
    {
        public string Name { get; set; }
        /// <summary>
        /// Messages the queue held before it was emptied.
        /// </summary>
        public int MessagesBefore { get; set; }
        /// <summary>
        /// The queue is known and was emptied.
        /// </summary>
        public bool IsPurged { get; set; }
    }
}
