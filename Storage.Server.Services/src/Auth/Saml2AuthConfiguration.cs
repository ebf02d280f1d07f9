using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Active SAML 2.0 sign-in settings: the settings by name (keys compared ignoring case), the
    /// signing certificate and when the settings were saved.
    /// </summary>
    public sealed class Saml2AuthConfiguration
    {
        /// <summary>
        /// SAML settings by name.
        /// </summary>
        public Dictionary<string, string> Saml2 { get; set; }

        /// <summary>
        /// Signing certificate with its private key (PKCS #12).
        /// </summary>
        public byte[] Pfx { get; set; }

        /// <summary>
        /// Password of <see cref="Pfx"/>.
        /// </summary>
        public string PfxPassword { get; set; }

        /// <summary>
        /// When the settings were saved.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
