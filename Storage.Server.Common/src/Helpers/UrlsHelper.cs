using System;

namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Addresses of resources the clients fetch: avatars and CardDAV address books.
    /// </summary>
    public static class UrlsHelper
    {
        /// <summary>
        /// Path of the avatar endpoint of the profile API (v2).
        /// </summary>
        public const string AvatarPath = "api/v2/Profile/GetAvatar";

        /// <summary>
        /// Root of the CardDAV address books.
        /// </summary>
        public const string AddressBooksPath = "carddav/addressbooks";

        /// <summary>
        /// Absolute address of the user's avatar on host; the token, when given, goes in the
        /// "secure" parameter so the image loads without a sign-in cookie.
        /// </summary>
        public static string GetAvatarUrl(long userId, string host, string token)
        {
            return StringHelper.UrlCombine(host ?? string.Empty, GetAvatarUrlToken(userId, token));
        }

        /// <summary>
        /// Site-relative address of the user's avatar, with the token in the "secure" parameter
        /// when one is given.
        /// </summary>
        public static string GetAvatarUrlToken(long userId, string token)
        {
            string url = $"/{AvatarPath}?id={userId}";
            if (!string.IsNullOrEmpty(token))
                url += "&secure=" + Uri.EscapeDataString(token);

            return url;
        }

        /// <summary>
        /// Relative CardDAV address of an address book of the user.
        /// </summary>
        public static string GetAddressBookUrl(string userId, string addressBookName)
        {
            return $"{AddressBooksPath}/{Uri.EscapeDataString(userId ?? string.Empty)}/{Uri.EscapeDataString(addressBookName ?? string.Empty)}/";
        }
    }
}
