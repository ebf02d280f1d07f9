using System.Collections.Generic;
using System.IO;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Services.Chats
{
    /// <summary>
    /// An avatar image to store, and the users or entities it becomes the avatar of.
    /// </summary>
    public sealed class AvatarUpdateData
    {
        /// <summary>
        /// Id of the original file in the file storage.
        /// </summary>
        public string OriginalFileStorageId { get; set; }

        /// <summary>
        /// Entities that get the avatar.
        /// </summary>
        public IEnumerable<PersistAvatarEntity> Entities { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }

        /// <summary>
        /// Image content.
        /// </summary>
        public Stream FileStream { get; set; }

        /// <summary>
        /// Length of the image in bytes.
        /// </summary>
        public long ContentLength { get; set; }
    }
}
