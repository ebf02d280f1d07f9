/*
 * Links a group uid to an invited contact id and the owning user id.
 */
namespace Storage.Server.Contracts.Chat.Repositories
{
    public class ChatInviteEntity
    {
        public string GroupUid { get; set; }
        public long ContactId { get; set; }
        public long OwnerUserId { get; set; }
    }
}
