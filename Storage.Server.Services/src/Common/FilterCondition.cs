namespace Storage.Server.Services.Common;

/// <summary>
/// One filter of a list request: its kind and the values it takes.
/// </summary>
public class FilterCondition
{
    /// <summary>
    /// Filter kind.
    /// </summary>
    public FilterType Type { get; set; }

    /// <summary>
    /// Numeric values (ids, statuses, types).
    /// </summary>
    public long[] NumValues { get; set; }

    /// <summary>
    /// Date bounds, for date filters.
    /// </summary>
    public DateRangeModel DateRange { get; set; }

    /// <summary>
    /// Numeric bounds, for range filters (used quota size).
    /// </summary>
    public NumRangeModel NumRange { get; set; }
}
