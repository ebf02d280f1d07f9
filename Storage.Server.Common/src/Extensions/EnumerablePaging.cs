using System.Collections.Generic;

namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// One page of a list together with the size of the whole list.
    /// </summary>
    /// <typeparam name="T">Item type.</typeparam>
    public class EnumerablePaging<T>
    {
        /// <summary>
        /// Number of items in the whole list, over all pages.
        /// </summary>
        public long TotalCount { get; set; }

        /// <summary>
        /// Items of the page.
        /// </summary>
        public IEnumerable<T> Data { get; set; } = new List<T>();
    }
}
