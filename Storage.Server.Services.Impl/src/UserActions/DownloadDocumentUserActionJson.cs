using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Download Document (not available by link) UserAction Object
    /// </summary>
    public sealed class DownloadDocumentUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Link
        /// </summary>
        public LinkItem Link { get; set; }

        /// <summary>
        /// Version
        /// </summary>
        public long Version { get; set; }

        /// <summary>
        /// Document Info
        /// </summary>
        public DocumentInfo Document { get; set; }
    }

    /// <summary>
    /// Upload Document (upload processed successfuly) UserAction Object
    /// </summary>
    public sealed class UploadDocumentUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Request
        /// </summary>
        public object Request { get; set; }

        /// <summary>
        /// New file id
        /// </summary>
        public long? FileId { get; set; }

        /// <summary>
        /// Exist file id
        /// </summary>
        public long? ExitstFileId { get; set; }

        /// <summary>
        /// Document
        /// </summary>
        public DocumentInfo Document { get; set; }

        /// <summary>
        /// Directory id
        /// </summary>
        public long? DirectoryId { get; set; }

        /// <summary>
        /// Directory name
        /// </summary>
        public string DirectoryName { get; set; }
    }

    /// <summary>
    /// Download Document By Link UserAction Object
    /// </summary>
    public sealed class DownloadDocumentByLinkUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Link
        /// </summary>
        public LinkItem Link { get; set; }

        /// <summary>
        /// Document version
        /// </summary>
        public long Version { get; set; }

        /// <summary>
        /// Document Info
        /// </summary>
        public DocumentInfo Document { get; set; }
    }

    /// <summary>
    /// Document Open UserAction (in browser) Object
    /// </summary>
    public sealed class DocumentOpenUserActionJson: UserActionJsonBase
    {
        /// <summary>
        /// Request data
        /// </summary>
        public object Request { get; set; }

        /// <summary>
        /// Response data
        /// </summary>
        public object Response { get; set; }

        /// <summary>
        /// Document Info
        /// </summary>
        public DocumentInfo Document { get; set; }

        /// <summary>
        /// Link Data
        /// </summary>
        public LinkItem Link { get; set; }
    }

    /// <summary>
    /// Document Edit (document lock) UserAction Object
    /// </summary>
    public sealed class DocumentEditUserActionJson: UserActionJsonBase
    {
        /// <summary>
        /// Request data
        /// </summary>
        public object Request { get; set; }

        /// <summary>
        /// Link Data
        /// </summary>
        public LinkItem Link { get; set; }

        /// <summary>
        /// Users data
        /// </summary>
        public string Users { get; set; }

        /// <summary>
        /// Document id
        /// </summary>
        public long DocumentId { get; set; }

        /// <summary>
        /// Document name
        /// </summary>
        public string DocumentName { get; set; }
    }
}
