using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Users
{
    /// <summary>
    /// Queue payload asking to delete the avatar images of users or contacts.
    /// </summary>
    public sealed class DeleteAvatarImageMessage
    {
        public List<PersistAvatarEntity> Entities { get; set; }
    }
}
