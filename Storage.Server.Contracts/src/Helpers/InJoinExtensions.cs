using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Contracts.Helpers
{
    /// <summary>
    /// Builds the value list of an SQL IN (...) clause.
    /// </summary>
    public static class InJoinExtensions
    {
        /// <summary>
        /// The items turned into text by <paramref name="selector"/> and joined with commas, e.g.
        /// 1, 2, 3 gives "1,2,3"; an empty list gives an empty string.
        /// </summary>
        public static string ToInJoin<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            ArgumentNullException.ThrowIfNull(selector);

            return items == null ? string.Empty : string.Join(",", items.Select(selector));
        }
    }
}
