namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// Whether a file can be downloaded now or waits for its DLP scan.
    /// </summary>
    public sealed class FileDownloadCheckResult
    {
        public bool CanDownloadNow { get; set; }

        /// <summary>
        /// A scan of the file is running or was just queued.
        /// </summary>
        public bool IsPending { get; set; }

        /// <summary>
        /// This request queued a new scan.
        /// </summary>
        public bool ScanStarted { get; set; }

        public string Message { get; set; }
        public long? DocumentId { get; set; }
        public long? FileId { get; set; }
    }
}
