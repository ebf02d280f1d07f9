/*
 * Declares capacity data access at two levels: per-project settings, position rules and members,
 * and per-sprint members and snapshots, each read or written by sprint id.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

public interface IProjectCapacityRepository
{
    ProjectCapacitySettingsEntity GetSettings(long projectId);

    List<ProjectCapacityPositionRuleEntity> GetPositionRules(long projectId);

    List<ProjectCapacityMemberEntity> GetMembers(long projectId);

    /// <summary>
    /// Settings, position rules and members are passed together in one call, and the interface
    /// offers no separate save for any of the three.
    /// </summary>
    void Save(ProjectCapacitySettingsEntity settings,
        ICollection<ProjectCapacityPositionRuleEntity> positions,
        ICollection<ProjectCapacityMemberEntity> members);

    List<long> GetSprintPerformerIds(long sprintId);

    List<SprintCapacityMemberEntity> GetSprintMembers(long sprintId);

    void SaveSprintMembers(long sprintId, ICollection<SprintCapacityMemberEntity> members);

    SprintCapacitySnapshotEntity GetSnapshot(long sprintId);

    List<SprintCapacitySnapshotMemberEntity> GetSnapshotMembers(long sprintId);

    bool TryCreateSnapshot(
        SprintCapacitySnapshotEntity snapshot,
        ICollection<SprintCapacitySnapshotMemberEntity> members);

    void DeleteSnapshot(long sprintId);
}
