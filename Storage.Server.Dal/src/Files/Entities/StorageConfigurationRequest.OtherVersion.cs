/*
 * Paging and name filter for listing storage configurations. SortMode starts as SortMode.Name
 * unless the caller sets it.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Фильтр для выборки конфигураций
/// </summary>
public sealed class StorageConfigurationRequest
{
    public int? Offset { get; set; }

    public int? Limit { get; set; }

    public string LikeName { get; set; }

    public SortMode? SortMode { get; set; } = Contracts.SortMode.Name;
}
