namespace Storage.Server.Services.SystemMonitoring.Entities
{
    /// <summary>
    /// Usage of one mounted disk.
    /// </summary>
    public sealed class SystemDiskInfo
    {
        public string MountPoint { get; set; }
        public string Device { get; set; }
        public string FileSystem { get; set; }
        public long TotalBytes { get; set; }
        public long UsedBytes { get; set; }
        public long AvailableBytes { get; set; }
        public double UsedPercent { get; set; }
        public DiskUsageLevel Level { get; set; }
        /// <summary>
        /// Roles of the server whose data lies on this disk (application, database, rabbitmq, logs, temp), set by 004 SystemMonitoringService.
        /// </summary>
        public System.Collections.Generic.List<string> Roles { get; set; } = new System.Collections.Generic.List<string>();
    }
}
