/*
 * Short contact card with id, name, position and user type, plus an image given as a URL and as
 * base64 text.
 */
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public class ChatContact
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Position { get; set; }
        public UserType Type { get; set; }
        public string ImageUrl { get; set; }
        public string ImageBase64 { get; set; }
    }
}
