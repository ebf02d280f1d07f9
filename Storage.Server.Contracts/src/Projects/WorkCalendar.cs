/*
 * Work calendar data: a year's list of typed days, each with optional hours and a comment, plus a
 * shape holding only the days to save.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class SaveWorkCalendarRequest
{
    public List<WorkCalendarDay> Days { get; set; } = new();
}

public sealed class WorkCalendar
{
    public int Year { get; set; }
    public List<WorkCalendarDay> Days { get; set; } = new();
    public bool CanEdit { get; set; }
}

public sealed class WorkCalendarDay
{
    public DateTime Date { get; set; }
    public WorkCalendarDayType DayType { get; set; }
    public decimal? Hours { get; set; }
    public string? Comment { get; set; }
}
