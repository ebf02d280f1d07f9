/*
 * Contract for project capacity settings and per-sprint capacity. Each sprint call, including
 * member saves and snapshot reset, returns the resulting ProjectSprintCapacity.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects;

public interface IProjectCapacityService
{
    ProjectCapacitySettings GetSettings(long projectId, User user);
    ProjectCapacitySettings SaveSettings(long projectId, SaveProjectCapacitySettingsRequest request, User user);
    ProjectSprintCapacity GetSprintCapacity(long sprintId, User user);
    ProjectSprintCapacity SaveSprintMembers(long sprintId, SaveSprintCapacityMembersRequest request, User user);
    ProjectSprintCapacity ResetSnapshot(long sprintId, User user);
}
