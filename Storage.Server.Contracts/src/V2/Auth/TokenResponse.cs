/*
 * Returns an access and refresh token pair with an expiry time and a new-device flag.
 */
using System;

namespace Storage.Server.Contracts.V2.Auth
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
        public DateTime ExpiredAt { get; set; }

        public bool IsNewDevice { get; set; }
    }
}
