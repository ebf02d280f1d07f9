namespace Storage.Server.Dal.Projects.Entities;

/// <summary>
/// Project-level capacity defaults used when member values are absent.
/// </summary>
public sealed class ProjectCapacitySettingsEntity
{
    public long ProjectId { get; set; }

    public int CustomerId { get; set; }

    public decimal HoursPerDay { get; set; }

    /// <summary>
    /// FocusFactor is an integer stored as is.
    /// </summary>
    public int FocusFactor { get; set; }

    // UnassignedTaskHandling enum result: 0=Exclude, 1=Include via position rule, 2=Include all.
    public int UnmatchedMode { get; set; }

    public long UpdatedBy { get; set; }

    public DateTime Updated { get; set; }
}
