/*
 * Describes one calendar day for a customer: its day type, optional hours and a comment.
 */
namespace Storage.Server.Dal.Projects.Entities;

public sealed class WorkCalendarDayEntity
{
    public int CustomerId { get; set; }

    public DateTime Date { get; set; }

    public int DayType { get; set; }

    public decimal? Hours { get; set; }

    public string Comment { get; set; }
}
