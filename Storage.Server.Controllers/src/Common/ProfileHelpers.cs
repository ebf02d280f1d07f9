using System;

namespace Storage.Server.Controllers.Common
{
    /// <summary>
    /// Helpers for the profile address of a customer (tenant).
    /// </summary>
    public static class ProfileHelpers
    {
        /// <summary>
        /// The customer alias of a profile address: the first label of its host name
        /// ("https://alias.example.com/profile" gives "alias"). An address without a scheme is read
        /// as https. A host with a single label (no sub-domain) yields an empty alias; an address
        /// that is no URL throws <see cref="ArgumentException"/>.
        /// </summary>
        public static string GetAlias(string profileUrl)
        {
            if (string.IsNullOrWhiteSpace(profileUrl))
                throw new ArgumentException("Profile url is empty", nameof(profileUrl));

            var text = profileUrl.Trim();
            if (!text.Contains("://", StringComparison.Ordinal))
                text = "https://" + text;

            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
                throw new ArgumentException("Profile url is not valid: " + profileUrl, nameof(profileUrl));

            var labels = uri.Host.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return labels.Length > 1 ? labels[0].ToLowerInvariant() : string.Empty;
        }
    }
}
