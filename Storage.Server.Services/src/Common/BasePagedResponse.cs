using System.Collections.Generic;

namespace Storage.Server.Services.Common;

/// <summary>
/// One page of items with the total count of all matches.
/// </summary>
/// <typeparam name="T">Item type</typeparam>
public class BasePagedResponse<T>
{
    /// <summary>
    /// Items of the page.
    /// </summary>
    public List<T> Items { get; set; }

    /// <summary>
    /// Total number of matches, not only of this page.
    /// </summary>
    public int TotalCount { get; set; }
}
