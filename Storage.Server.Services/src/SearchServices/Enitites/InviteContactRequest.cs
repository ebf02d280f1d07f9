/*
 * Invitation request pairing the contact being invited with the contact of the inviting owner.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.SearchServices.Enitites
{
    public class InviteContactRequest
    {
        public ShortContact InviteContact { get; set; }
        public ShortContact OwnerContact { get; set; }
    }
}
