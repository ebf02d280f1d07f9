namespace Storage.Server.Dal.Projects.Entities;

public sealed class ProjectCapacityMemberEntity
{
    /// <summary>
    /// Members are keyed by project and user.
    /// </summary>
    public long ProjectId { get; set; }

    public long UserId { get; set; }

    // Nullable: merge-upsert sends only provided fields, missing fields = partial update
    public bool? IsIncluded { get; set; }

    // % занятости участника в проекте (0-200). Nullable: merge-upsert семантика.
    public int? Allocation { get; set; }

    // Часов в день. Nullable: берётся из проекта/плана если не задано.
    public decimal? HoursPerDay { get; set; }
}
