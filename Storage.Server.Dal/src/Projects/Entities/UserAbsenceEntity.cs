/*
 * Records a user's absence of a given type from a start date to an end date, with optional hours
 * per day, a comment and the author.
 */
namespace Storage.Server.Dal.Projects.Entities;

public sealed class UserAbsenceEntity
{
    public long Id { get; set; }

    public int CustomerId { get; set; }

    public long UserId { get; set; }

    public int Type { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public decimal? HoursPerDay { get; set; }

    public string Comment { get; set; }

    public long AuthorId { get; set; }
}
