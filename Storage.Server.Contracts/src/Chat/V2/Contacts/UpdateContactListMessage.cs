/*
 * Pairs an access token with a list of contact entities for a contact list update.
 */
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public class UpdateContactListMessage
    {
        public AccessToken TokenInfo { get; set; }
        public List<ChatContactEntity> ContactList { get; set; }
    }
}
