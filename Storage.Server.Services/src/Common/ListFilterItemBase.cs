namespace Storage.Server.Services.Common;

/// <summary>
/// Values offered for one filter of a list, with how many items each value matches.
/// </summary>
/// <typeparam name="TFilterType">Kind of the filter.</typeparam>
public abstract class ListFilterItemBase<TFilterType>
{
    /// <summary>
    /// Filter these values belong to.
    /// </summary>
    public TFilterType FilterType { get; set; }

    /// <summary>
    /// Values of the filter, each with its count.
    /// </summary>
    public List<ListFilterItemValue> Values { get; set; } = [];

    /// <summary>
    /// Sum of the counts of all values.
    /// </summary>
    public long TotalCount { get; set; }
}
