using System.Collections.Generic;

namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// DLP options stored as JSON with the DLP settings: timeouts and retries of the ICAP calls,
    /// file-type filter, size limits, hash cache and ICAP headers and servers. Times are in
    /// milliseconds.
    /// </summary>
    public sealed class DlpOptionsDto
    {
        public int? MaxConnections { get; set; }
        public int ConnectTimeoutMs { get; set; }
        public int ReadTimeoutMs { get; set; }
        public int WriteTimeoutMs { get; set; }
        public int Attempts { get; set; }
        public int BackoffMs { get; set; }
        public int ResultTimeoutMs { get; set; }
        public int WhenDownWaitMs { get; set; }
        public DlpOnTimeout OnTimeout { get; set; }
        public DlpFileTypesMode FileTypesMode { get; set; }
        public List<string> AllowedExt { get; set; }
        public List<string> BlockedExt { get; set; }
        public List<string> AllowedMime { get; set; }
        public List<string> BlockedMime { get; set; }
        public int? MaxFileSizeMb { get; set; }
        public bool UseHashCache { get; set; }
        public bool SkipOnIcapErrors { get; set; }
        public int? MaxMessageSizeKb { get; set; }
        public int? HashTtlMinutes { get; set; }
        public string HashAlgo { get; set; }
        public DlpIcapOptionsDto Icap { get; set; }
    }
}
