/*
 * Holds the resolved search area as directory ids, directory types or an unbounded flag; IsEmpty
 * holds only when none of the three is set.
 */
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Services.Documents.Entities;
#pragma warning disable CS1591

public sealed class DocumentSearchScope
{
    public List<long> DirectoryIds { get; set; } = new(0);

    public DirectoryType ComputedScopeTypes { get; set; }

    public bool IsUnbounded { get; set; }

    public bool IsEmpty => !IsUnbounded && !DirectoryIds.FastAny() && ComputedScopeTypes == DirectoryType.None;
}
