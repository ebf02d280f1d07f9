/*
 * Role query by customers, text, types and skipped ids, paged by count and offset; every
 * collection and Query defaults to null!.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth
{
    public sealed class GetRolesRequest
    {
        public ICollection<int> CustomerIds { get; set; } = null!;

        public int Count { get; set; }

        public int Offset { get; set; }

        public string Query { get; set; } = null!;

        public IEnumerable<RoleType> Types { get; set; } = null!;

        public IEnumerable<long> SkipIds { get; set; } = null!;
    }
}
