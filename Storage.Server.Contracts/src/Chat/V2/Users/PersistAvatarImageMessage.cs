using System.Collections.Generic;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// Queue payload asking to store an uploaded avatar image (already put in the file storage)
    /// for users or contacts, with an optional task that reports the progress.
    /// </summary>
    public sealed class PersistAvatarImageMessage
    {
        public List<PersistAvatarEntity> Entities { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public long ContentLength { get; set; }

        /// <summary>
        /// User who uploaded the image.
        /// </summary>
        public long CurrentUserId { get; set; }

        /// <summary>
        /// File storage the uploaded image was put in.
        /// </summary>
        public string FileStorageId { get; set; }

        public UserTask UserTask { get; set; }
    }
}
