/*
 * Records whether the member with the given jid is an admin of a group.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public class ChatMemberRole
    {
        public string GroupUid { get; set; }

        public string MembersJid { get; set; }

        public bool IsAdmin { get; set; }
    }
}
