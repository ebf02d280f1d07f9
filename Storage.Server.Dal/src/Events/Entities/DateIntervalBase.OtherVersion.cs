/*
 * Base for requests bounded by an optional start and end date; either may be null.
 */
namespace Storage.Server.Dal.Events.Entities;

public abstract class DateIntervalBase
{
    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }
}
