using System;
using System.Security.Cryptography;
using System.Text;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// String extensions shared by all parts.
    /// </summary>
    public static class CommonStringExtensions
    {
        /// <summary>
        /// MD5 of the UTF-8 bytes of the text as 32 lowercase hex digits; null for null. Used as a
        /// stable key of a text (hashes stored next to names, cache keys).
        /// </summary>
        public static string ComputeMd5String(this string value)
        {
            if (value == null)
                return null;

            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        /// <summary>
        /// The UTF-8 text of a base64 string (licence files carry their JSON this way); null for null.
        /// </summary>
        public static string FromBase64(this string value)
        {
            if (value == null)
                return null;

            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
