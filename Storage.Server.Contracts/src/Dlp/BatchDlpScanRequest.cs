using System.Collections.Generic;

namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// Asks whether the files of several documents, files and directories must be scanned by DLP
    /// before an action; with Recursive the subdirectories are included.
    /// </summary>
    public sealed class BatchDlpScanRequest
    {
        public DlpScanActions Action { get; set; }
        public List<long> DocumentIds { get; set; }
        public List<long> FileIds { get; set; }
        public List<long> DirectoryIds { get; set; }
        public bool Recursive { get; set; }
    }
}
