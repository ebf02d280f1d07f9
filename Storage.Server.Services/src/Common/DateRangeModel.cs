using System;

namespace Storage.Server.Services.Common;

/// <summary>
/// Date bounds; a null bound leaves that side open.
/// </summary>
public class DateRangeModel
{
    /// <summary>
    /// Start of the range.
    /// </summary>
    public DateTime? From { get; set; }

    /// <summary>
    /// End of the range.
    /// </summary>
    public DateTime? To { get; set; }
}
