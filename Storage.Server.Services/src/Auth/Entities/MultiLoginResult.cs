using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Services.Entities;

namespace Storage.Server.Services.Auth.Entities
{
    /// <summary>
    /// Answer to a sign-in, with the impersonation it started if any.
    /// </summary>
    public sealed class MultiLoginResult
    {
        /// <summary>
        /// Signed-in user and tokens.
        /// </summary>
        public AuthResponse Response { get; set; }

        /// <summary>
        /// Impersonation the sign-in started; null for an ordinary sign-in.
        /// </summary>
        public ImpersonationAuthContext Impersonation { get; set; }
    }
}
