/*
 * Records the hours per day and focus factor captured for a sprint, with who captured them and
 * when.
 */
namespace Storage.Server.Dal.Projects.Entities;

public sealed class SprintCapacitySnapshotEntity
{
    public long SprintId { get; set; }

    public decimal HoursPerDay { get; set; }

    public int FocusFactor { get; set; }

    public long CreatedBy { get; set; }

    public DateTime Created { get; set; }
}
