namespace Storage.Server.Dal.Projects.Entities;

/// <summary>
/// Sprint-level member overrides with the same partial-update nulls as project members.
/// </summary>
public sealed class SprintCapacityMemberEntity
{
    public long SprintId { get; set; }

    public long UserId { get; set; }

    // Nullable: merge-upsert sends only provided fields, missing fields = partial update
    public bool? IsIncluded { get; set; }

    /// <summary>
    /// Null allocation or hours fall back to project or plan values.
    /// </summary>
    public int? Allocation { get; set; }

    public decimal? HoursPerDay { get; set; }
}
