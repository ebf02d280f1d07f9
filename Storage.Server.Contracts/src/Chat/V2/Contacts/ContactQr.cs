/*
 * Login, phone, full name and email of a contact together with a code and a device id.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class ContactQr
    {
        public string Login { get; set; }
        public string PhoneNumber { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }
        public string DeviceId { get; set; }
    }
}
