namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// One message queue of the bus.
    /// </summary>
    public sealed class SystemQueueInfo
    {
        public string Name { get; set; }
        public string VirtualHost { get; set; }
        public int Messages { get; set; }
        public int MessagesReady { get; set; }
        public int MessagesUnacknowledged { get; set; }
        public int Consumers { get; set; }
        /// <summary>
        /// The queue holds messages but nobody consumes them.
        /// </summary>
        public bool IsStalled { get; set; }
    }
}
