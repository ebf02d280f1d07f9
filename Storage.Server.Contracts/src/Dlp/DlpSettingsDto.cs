using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// DLP (ICAP scanner) settings of a customer: the main ICAP server, the actions whose files are
    /// scanned and the scan options. Times are in milliseconds.
    /// </summary>
    public sealed class DlpSettingsDto
    {
        public long Id { get; set; }
        public int CustomerId { get; set; }

        /// <summary>
        /// The settings record is the one in use for the customer.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Scanning is switched on.
        /// </summary>
        public bool Enabled { get; set; }

        public IcapServerDto Server { get; set; } = new IcapServerDto();

        /// <summary>
        /// Actions whose files are scanned.
        /// </summary>
        public DlpScanActions ScanActions { get; set; }

        public bool ScanOnUpload => ScanActions.HasFlag(DlpScanActions.Upload);
        public bool ScanOnDownload => ScanActions.HasFlag(DlpScanActions.Download);
        public bool ScanOnShareInternal => ScanActions.HasFlag(DlpScanActions.ShareInternal);
        public bool ScanOnShareGuest => ScanActions.HasFlag(DlpScanActions.ShareGuest);
        public bool ScanOnExternalLink => ScanActions.HasFlag(DlpScanActions.ExternalLink);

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
        public List<string> AllowedExt { get; set; } = new List<string>();
        public List<string> BlockedExt { get; set; } = new List<string>();
        public List<string> AllowedMime { get; set; } = new List<string>();
        public List<string> BlockedMime { get; set; } = new List<string>();
        public int? MaxFileSizeMb { get; set; }
        public bool UseHashCache { get; set; }
        public bool SkipOnIcapErrors { get; set; }
        public int? MaxMessageSizeKb { get; set; }
        public int? HashTtlMinutes { get; set; }
        public string HashAlgo { get; set; }

        /// <summary>
        /// Extra headers sent with each ICAP request.
        /// </summary>
        public Dictionary<string, string> IcapHeaders { get; set; }

        /// <summary>
        /// Further ICAP servers besides <see cref="Server"/>.
        /// </summary>
        public List<IcapServerDto> Servers { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public long? UpdatedBy { get; set; }
    }
}
