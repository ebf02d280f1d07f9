namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// Asks whether a file must be scanned by DLP before an action (download, copy...), for a
    /// document, a file or a file in a directory.
    /// </summary>
    public sealed class FileDlpScanRequest
    {
        public long? DocumentId { get; set; }
        public long FileId { get; set; }
        public long? DirectoryId { get; set; }
        public DlpScanActions Action { get; set; }
    }
}
