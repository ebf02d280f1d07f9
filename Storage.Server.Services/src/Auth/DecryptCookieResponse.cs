using System;

namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Contents of an authentication cookie made by
    /// <see cref="ICsCryptoStorageService.EncryptCookie"/>: tenant, user and forwarded address.
    /// </summary>
    public sealed class DecryptCookieResponse
    {
        /// <summary>
        /// Tenant the cookie was issued for.
        /// </summary>
        public int Tenant { get; set; }

        /// <summary>
        /// User the cookie was issued for.
        /// </summary>
        public Guid UserId { get; set; }

        /// <summary>
        /// Forwarded address stored in the cookie.
        /// </summary>
        public string Forwarded { get; set; }
    }
}
