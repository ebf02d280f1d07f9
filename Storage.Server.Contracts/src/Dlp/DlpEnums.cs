using System;

namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// Off is 0, so file-type filtering is disabled when this is unset.
    /// </summary>
    public enum DlpFileTypesMode
    {
        Off = 0,
        AllowList = 1,
        DenyList = 2,
        /// <summary> Same as <see cref="Off"/>: every file type is scanned. </summary>
        All = Off,
        /// <summary> Same as <see cref="AllowList"/>. </summary>
        WhiteList = AllowList,
        /// <summary> Same as <see cref="DenyList"/>. </summary>
        BlackList = DenyList
    }

    /// <summary>
    /// Allow is 0, so an unset timeout policy lets the file through.
    /// </summary>
    public enum DlpOnTimeout
    {
        Allow = 0,
        Block = 1,
        Quarantine = 2
    }

    /// <summary>
    /// Actions combine bitwise. For example, Upload | Download is 3.
    /// </summary>
    [Flags]
    public enum DlpScanActions
    {
        None = 0,
        Upload = 1 << 0,
        Download = 1 << 1,
        ShareInternal = 1 << 2,
        ShareGuest = 1 << 3,
        ExternalLink = 1 << 4,
        /// <summary>A plain scan, asked for by no user action (FileDlpProcessingStartMessageHandler); a free bit.</summary>
        Scan = 1 << 5,
        /// <summary>Conversion of a file (004 DocumentService/DirectoryService of another version); a new free bit.</summary>
        Convert = 1 << 6,
        /// <summary>Applying a required approval (004 DocumentService/DirectoryService of another version); a new free bit.</summary>
        ApproveRequiredApply = 1 << 7,
        /// <summary>No action given; the same as None (FileDlpProcessingStartMessageHandler scans it as Scan).</summary>
        Default = None,
        /// <summary>Copy of a document, scanned for the organisation of the user who copies (006 LocalDocumentsService of another version); a new free bit.</summary>
        DocumentCopy = 1 << 8
    }

    /// <summary>
    /// None is 0, meaning no DLP scan state has been recorded yet.
    /// </summary>
    public enum DlpUploadStatus
    {
        None = 0,
        InProgress = 1,
        Completed = 2,
        Blocked = 3,
        Error = 4,
        Skipped = 5
    }
}
