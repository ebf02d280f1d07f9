namespace Storage.Server.Services.Common;

/// <summary>
/// Numeric bounds (e.g. used quota size in bytes); a null bound leaves that side open.
/// </summary>
public class NumRangeModel
{
    /// <summary>
    /// Lower bound.
    /// </summary>
    public long? From { get; set; }

    /// <summary>
    /// Upper bound.
    /// </summary>
    public long? To { get; set; }
}
