namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Which queue to purge.
    /// </summary>
    public sealed class SystemQueuePurgeRequest
    {
        /// <summary>
        /// Name of the queue.
        /// </summary>
        public string Name { get; set; }
    }
}
