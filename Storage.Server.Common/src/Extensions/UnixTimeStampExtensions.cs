using System;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Reading Unix time stamps (as written by <see cref="DateTimeExtensions.ToUnixTime"/>).
    /// </summary>
    public static class UnixTimeStampExtensions
    {
        /// <summary>
        /// The UTC time of a count of seconds since 1970-01-01 UTC, the inverse of
        /// <see cref="DateTimeExtensions.ToUnixTime"/>.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(this long unixTimeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).UtcDateTime;
        }
    }
}
