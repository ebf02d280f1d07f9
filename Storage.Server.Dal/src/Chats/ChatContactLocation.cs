/*
 * Links a contact to a location by their ids, with the link's own Id.
 */
namespace Storage.Server.Dal.Chats
{
    public sealed class ChatContactLocation
    {
        public long Id { get; set; }

        public long LocationId { get; set; }

        public long ContactId { get; set; }
    }
}
