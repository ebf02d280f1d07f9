/*
 * Names a user jid and group uid with nullable send-permission flags for a member profile update.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public class ChatMemberUpdateProfile
    {
        public bool? CanSendMessages { get; set; }
        public bool? CanSendNotification { get; set; }
        public string UserJid { get; set; }
        public string GroupUid { get; set; }
    }
}
