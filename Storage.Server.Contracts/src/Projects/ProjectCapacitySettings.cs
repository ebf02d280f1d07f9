/*
 * Data shapes for project and sprint capacity planning. SaveProjectCapacitySettingsRequest holds
 * the project-wide values: hours per day, focus factor, an unmatched mode, per-position rules and
 * per-member rules. ProjectCapacitySettings extends it with the project id, state flags and the
 * positions that can be chosen. ProjectCapacityMemberRule is used in three places: the project
 * settings, the per-sprint save request, and the SprintRule of each computed
 * ProjectCapacityMember. ProjectSprintCapacity gathers a sprint's dates, working-day counts,
 * calendar days, totals and members.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class ProjectCapacityMember
{
    public long UserId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so callers can add to them at once without a null check.
    /// </summary>
    public List<string> Positions { get; set; } = new();
    public bool IsIncluded { get; set; }
    public ProjectCapacityReason Reason { get; set; }
    public bool HasTasks { get; set; }
    public bool IsParticipant { get; set; }
    public int Allocation { get; set; }
    public decimal HoursPerDay { get; set; }
    public decimal Capacity { get; set; }
    public decimal RemainingCapacity { get; set; }
    public decimal AbsenceHours { get; set; }
    public List<UserAbsence> Absences { get; set; } = new();
    public bool CanEditAbsences { get; set; }
    public bool IsFrozen { get; set; }
    public ProjectCapacityMemberRule? SprintRule { get; set; }
}

public class SaveProjectCapacitySettingsRequest
{
    /// <summary>
    /// Defaults used when a client leaves the fields out: 8 hours per day and a focus factor of
    /// 100.
    /// </summary>
    public decimal HoursPerDay { get; set; } = 8;
    public int FocusFactor { get; set; } = 100;
    public ProjectCapacityUnmatchedMode UnmatchedMode { get; set; }
    public List<ProjectCapacityPositionRule> Positions { get; set; } = new();
    public List<ProjectCapacityMemberRule> Members { get; set; } = new();
}

public sealed class SaveSprintCapacityMembersRequest
{
    public List<ProjectCapacityMemberRule> Members { get; set; } = new();
}

public sealed class ProjectCapacityMemberRule
{
    public long UserId { get; set; }
    /// <summary>
    /// Each field is nullable, so a member rule can carry a value for some settings and leave the
    /// others unset.
    /// </summary>
    public bool? IsIncluded { get; set; }
    public int? Allocation { get; set; }
    public decimal? HoursPerDay { get; set; }
}

public sealed class ProjectCapacityPosition
{
    public string PositionName { get; set; } = null!;
    public int UsersCount { get; set; }
}

public sealed class ProjectCapacityPositionRule
{
    public string PositionName { get; set; } = null!;
    public bool IsIncluded { get; set; }
    /// <summary>
    /// Allocation is 100 unless a value is supplied.
    /// </summary>
    public int Allocation { get; set; } = 100;
}

/// <summary>
/// Because it inherits the save fields, a settings object can be passed wherever a
/// SaveProjectCapacitySettingsRequest is expected.
/// </summary>
public sealed class ProjectCapacitySettings : SaveProjectCapacitySettingsRequest
{
    public long ProjectId { get; set; }
    public bool IsConfigured { get; set; }
    public bool CanEdit { get; set; }
    public List<ProjectCapacityPosition> AvailablePositions { get; set; } = new();
}

public sealed class ProjectSprintCapacity
{
    public long SprintId { get; set; }
    public long ProjectId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool Available { get; set; }
    public int WorkingDays { get; set; }
    public int RemainingWorkingDays { get; set; }
    public decimal HoursPerDay { get; set; }
    public int FocusFactor { get; set; }
    public bool IsConfigured { get; set; }
    public bool CanEdit { get; set; }
    public decimal TotalCapacity { get; set; }
    public decimal TotalRemainingCapacity { get; set; }
    public bool IsFrozen { get; set; }
    public DateTime? FrozenAt { get; set; }
    public List<WorkCalendarDay> CalendarDays { get; set; } = new();
    public List<ProjectCapacityMember> Members { get; set; } = new();
}
