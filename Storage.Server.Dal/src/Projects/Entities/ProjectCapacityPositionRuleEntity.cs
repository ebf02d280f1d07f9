/*
 * Stores, for each project and position key, whether that position is included in capacity and
 * with what allocation.
 */
namespace Storage.Server.Dal.Projects.Entities;

public sealed class ProjectCapacityPositionRuleEntity
{
    public long ProjectId { get; set; }

    public string PositionKey { get; set; }

    public string PositionName { get; set; }

    public bool IsIncluded { get; set; }

    public int Allocation { get; set; }
}
