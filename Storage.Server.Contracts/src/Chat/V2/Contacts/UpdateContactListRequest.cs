using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// The new contact list of the signed-in user (006 ChatContactsController.UpdateProfile), as UpdateContactListMessage carries it.
    /// </summary>
    public class UpdateContactListRequest
    {
        public List<ChatContactEntity> ContactList { get; set; }
    }
}
