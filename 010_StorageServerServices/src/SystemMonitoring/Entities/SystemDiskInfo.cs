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
    }
}
