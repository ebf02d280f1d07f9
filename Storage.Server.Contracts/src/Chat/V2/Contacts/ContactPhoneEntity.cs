/*
 * One phone number of a contact, with its id and phone type.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ContactPhoneEntity
    {
        public long Id { get; set; }
        public string PhoneNumber { get; set; }
        public ContactPhoneTypeEnum PhoneType { get; set; }
    }
}
