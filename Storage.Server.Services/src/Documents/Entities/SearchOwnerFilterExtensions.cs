/*
 * Maps an owner filter option to owner ids to include and to exclude; options without a rule give
 * an empty list rather than null.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Services.Documents.Entities;

public static class SearchOwnerFilterExtensions
{
    /// <summary>
    /// SpecificUser drops duplicate ids, and a null list yields an empty one.
    /// </summary>
    public static List<long> GetIncludedOwnerIds(this SearchOwnerFilter owner, long userId, IEnumerable<long> ownerIds) =>
        owner switch
        {
            SearchOwnerFilter.OnlyMe => new List<long>(1) { userId },
            SearchOwnerFilter.SpecificUser => ownerIds?.Distinct().ToList() ?? new List<long>(0),
            _ => new List<long>(0)
        };

    public static List<long> GetExcludedOwnerIds(this SearchOwnerFilter owner, long userId) =>
        owner switch
        {
            SearchOwnerFilter.ExceptMe => new List<long>(1) { userId },
            _ => new List<long>(0)
        };
}
