/*
 * Base role list request that filters by ids and a query string and pages by offset and count.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth.Entities
{
    public class RoleListOptions
    {
        public IEnumerable<int>? Ids { get; set; }

        public string? Query { get; set; }

        public int Offset { get; set; }

        public int Count { get; set; }
    }
}
