/*
 * Message for a newly registered user, carrying only that user's id.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class NewUserRegistrationMessage
    {
        public long UserId { get; set; }
    }
}
