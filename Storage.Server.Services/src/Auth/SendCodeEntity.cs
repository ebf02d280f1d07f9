/*
 * Input for sending a code: email, phone, device id and the user's password. The type itself
 * checks none of them.
 */
namespace Storage.Server.Services.Auth
{
    public sealed class SendCodeEntity
    {
        public string Email { get; set; }
        public string Phone { get; set; }
        public string DeviceId { get; set; }

        public string UserPassword { get; set; }
    }
}
