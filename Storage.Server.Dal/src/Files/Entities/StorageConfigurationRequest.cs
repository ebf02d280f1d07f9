/*
 * Paging and name filter for storage configurations; SortMode starts as SortMode.Evbera and may be
 * set to null.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Files.Entities;

public sealed class StorageConfigurationRequest
{
    public int? Offset { get; set; }

    public int? Limit { get; set; }

    public string? LikeName { get; set; }

    public SortMode? SortMode { get; set; } = Contracts.SortMode.Evbera;
}
