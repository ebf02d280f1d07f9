using System;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Conversions of optional dates.
    /// </summary>
    public static class NullableDateTimeExtensions
    {
        /// <summary>
        /// The date in UTC; null stays null.
        /// </summary>
        public static DateTime? ToUniversalTime(this DateTime? date)
        {
            return date?.ToUniversalTime();
        }
    }
}
