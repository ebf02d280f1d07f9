namespace Storage.Server.Dal.Events.Entities;

/// <summary>
/// Базовый класс объекта, включающего интервал дат.
/// </summary>
public abstract class DateIntervalBase
{
    /// <summary>
    /// Either end may be null, leaving that side of the interval open.
    /// </summary>
    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }
}
