/*
 * Requests one customer's activity between optional From and To dates.
 */
using Storage.Server.Dal.Core.Entities;

namespace Storage.Server.Dal.Core.Entites
{
    public sealed class GetUserActivityRequest
    {

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        /// <summary>
        /// Getter-only and fixed to Date, so callers cannot choose another sort field.
        /// </summary>
        public UserActivitySort SortField => UserActivitySort.Date;

        public int CustomerId { get; set; }
    }
}
