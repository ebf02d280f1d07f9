/*
 * Bundles list query text, ids and the user with long paging values, an optional int sort order
 * and a string sort field.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Files;

public sealed class ListOptions
{
    public string Query { get; set; }

    public List<long> Ids { get; set; }

    public User User { get; set; }

    public long Offset { get; set; }

    public long Count { get; set; }

    public int? SortOrder { get; set; }

    public string SortField { get; set; }
}
