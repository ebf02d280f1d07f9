using System;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    ///     Json object for event store
    /// </summary>
    public sealed class DeleteDocumentUserActionJson : UserActionJsonBase
    {
        /// <summary>
        ///     Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     File id
        /// </summary>
        public long FileId { get; set; }

        /// <summary>
        ///     File hash
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Directory id
        /// </summary>
        public long DirectoryId { get; set; }

        /// <summary>
        /// Event timestamp
        /// </summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// Date (??)
        /// </summary>
        public DateTime? Date { get; set; }

        /// <summary>
        /// Document status
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Document type
        /// </summary>
        public DocumentType Type { get; set; }

        /// <summary>
        /// Favorite label id
        /// </summary>
        public long? Favorite { get; set; }

        /// <summary>
        /// Read flag
        /// </summary>
        public long? Read { get; set; }

        /// <summary>
        /// Document size
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Owner id
        /// </summary>
        public long? OwnerId { get; set; }

        /// <summary>
        /// Current mime type
        /// </summary>
        public string MimeType { get; set; }

        /// <summary>
        /// Initial mime type
        /// </summary>
        public string OriginalMimeType { get; set; }

        /// <summary>
        /// Document source file id (converted via external service)
        /// </summary>
        public long? OriginalFileId { get; set; }

        /// <summary>
        /// Document preview id
        /// </summary>
        public long? PreviewFileId { get; set; }

        /// <summary>
        /// Document's id offline (mobile) version, converted by external service
        /// </summary>
        public long? OfflineFileId { get; set; }

        /// <summary>
        /// Directory name from where document was deleted
        /// </summary>
        public string DirectoryName { get; set; }
    }
}
