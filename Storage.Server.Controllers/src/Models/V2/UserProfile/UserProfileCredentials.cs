/*
 * Login and mail settings for a profile: email, optional mailbox creation with a server id, an
 * extra email, a reset URL, a confirmation flag and a password.
 */
namespace Storage.Server.Controllers.Models.V2.UserProfile
{
    public class UserProfileCredentials
    {
        public string Login { get; set; }

        public string Email { get; set; }

        public bool? IsCreateEmail { get; set; }
        
        public long? EmailServerId { get; set; }

        public string AdditionalEmail { get; set; }

        public string PasswordResetUrl { get; set; }

        public bool IsConfirmed { get; set; }

        public string Password { get; set; }
    }
}
