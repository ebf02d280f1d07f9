using System;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Guid helpers.
    /// </summary>
    public static class GuidExtensions
    {
        /// <summary>
        /// The 16 bytes of the guid as 22 URL-safe base64 characters ('-' and '_' for '+' and '/',
        /// no padding), for links.
        /// </summary>
        public static string ToShortGuid(this Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray())
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }
    }
}
