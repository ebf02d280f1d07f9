using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// Task statuses of projects and sprints: the set a task may use, the default one, their changes.
/// A sprint without flags uses the statuses of its default project (the nearest project up the tree
/// that has UseCustomStatus, or the root); a flagged sprint is a custom task list with its own
/// statuses (EntityTypes.TaskCustomList, keyed by the sprint id).
/// </summary>
public sealed partial class ProjectService
{
    /// <summary>
    /// The status kind whose default status new tasks get (the kind GetEntityDefaultStatus reads by default).
    /// </summary>
    private const int DefaultStatusKind = 2;

    public List<ProjectStatusType> GetStatusTypes(ProjectEntityStatusesRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        var isDeleted = request.IsDeleted ?? false;
        if (request.Ids.FastAny())
        {
            var statuses = _projectRepository.GetStatusTypes(request.Ids, isDeleted);
            foreach (var status in statuses)
            {
                CheckStatusOwnerRights(status.EntityId, status.EntityType, user, AccessType.Read);
            }

            return statuses;
        }

        var entityIds = request.EntityIds ?? new List<long>(0);
        // Entity id 0 asks for the defaults of the type instead of the statuses of one entity.
        if (entityIds.Count == 0 || entityIds.Contains(0))
        {
            return _projectRepository.GetStatusTypesDefault(request.EntityType);
        }

        var contexts = new HashSet<(EntityTypes EntityType, long EntityId)>();
        foreach (var entityId in entityIds.Distinct())
        {
            var context = GetEntityStatusContext(entityId, request.EntityType, user, AccessType.Read);
            if (context.HasValue)
            {
                contexts.Add(context.Value);
            }
        }

        var result = new List<ProjectStatusType>();
        foreach (var group in contexts.GroupBy(x => x.EntityType))
        {
            result.AddRange(_projectRepository.GetStatusTypes(group.Select(x => x.EntityId).ToList(), group.Key,
                isDeleted, request.IsDefault));
        }

        return result.OrderBy(x => x.Order).ThenBy(x => x.Id).ToList();
    }

    public List<ProjectStatusType> Save(List<ProjectStatusType> items, User user)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(user);

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Status name can not be empty");
            }

            // A stored status keeps its owner: the rights are checked on the stored one.
            if (item.Id > 0)
            {
                var stored = _projectRepository.GetStatusTypes(item.Id)
                    ?? throw new ApiException(ApiStatusCode.NotFound, $"Status not found {item.Id}");
                item.EntityId = stored.EntityId;
                item.EntityType = stored.EntityType;
            }

            CheckStatusOwnerRights(item.EntityId, item.EntityType, user, AccessType.Write);
        }

        var saved = _projectRepository.Save(items);
        CheckProjectDefaultStatus(saved);
        ClearCache(user);
        return saved;
    }

    public void DeleteStatus(long id, long? newId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var status = _projectRepository.GetStatusTypes(id);
        if (status == null || status.IsDeleted)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Status not found {id}");
        }

        CheckStatusOwnerRights(status.EntityId, status.EntityType, user, AccessType.Delete);

        if (newId.HasValue)
        {
            if (newId.Value == id)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "A status can not replace itself");
            }

            var replacement = _projectRepository.GetStatusTypes(newId.Value);
            if (replacement == null || replacement.IsDeleted)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Status not found {newId.Value}");
            }

            if (replacement.EntityId != status.EntityId || replacement.EntityType != status.EntityType)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Status {newId.Value} belongs to another entity");
            }
        }

        // Tasks in the deleted status move to the replacing one, or are left without a status.
        var changedTaskIds = _projectTaskRepository.UpdateStatus(id, newId);
        _projectRepository.DeleteStatusTypes(id);

        if (changedTaskIds.FastAny())
        {
            foreach (var task in _projectTaskRepository.GetByIds(changedTaskIds, user))
            {
                SaveActivityWithoutNotification(id, newId, user.Id, task.Id, task.ProjectId,
                    ProjectTaskActivityPropertyName.Status, ProjectTaskActivityType.ChangeStatus);
            }
        }

        // A deleted default leaves the kind without one: the next status of that kind takes over.
        if (status.IsDefault)
        {
            CheckProjectDefaultStatus(_projectRepository.GetStatusTypes([status.EntityId], status.EntityType));
        }

        ClearCache(user);
    }

    public ProjectStatusType ChangeProjectDefaultStatus(long entityId, EntityTypes entityType, long statusId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var status = _projectRepository.GetStatusTypes(statusId);
        if (status == null || status.IsDeleted)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Status not found {statusId}");
        }

        if (status.EntityId != entityId || status.EntityType != entityType)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Status {statusId} does not belong to {entityType} {entityId}");
        }

        CheckStatusOwnerRights(entityId, entityType, user, AccessType.Write);

        var result = _projectRepository.ChangeProjectDefaultStatus(statusId, entityId, entityType, status.Type);
        ClearCache(user);
        return result;
    }

    public bool IsStatusOutOfContext(long projectTaskId, long toSpintId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var task = GetProjectTask(projectTaskId, user, AccessType.None);
        return !CheckStatusContext(task.Status, toSpintId);
    }

    /// <summary>
    /// Throws when the status is not one of the statuses the sprint's tasks may use.
    /// </summary>
    private void CheckStatusInContext(long? status, long? sprintId)
    {
        if (!CheckStatusContext(status, sprintId))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Status {status} is not available in sprint {sprintId}");
        }
    }

    /// <summary>
    /// Tells whether the status is one of the live statuses of the sprint's context; a missing
    /// status or sprint gives false.
    /// </summary>
    private bool CheckStatusContext(long? status, long? sprintId)
    {
        if (!status.HasValue || !sprintId.HasValue)
        {
            return false;
        }

        var sprint = _projectSprintRepository.GetById(sprintId.Value);
        if (sprint == null)
        {
            return false;
        }

        var context = GetSprintStatusContext(sprint);
        if (!context.HasValue)
        {
            return false;
        }

        return _projectRepository.GetStatusTypes([context.Value.EntityId], context.Value.EntityType)
            .Any(x => x.Id == status.Value);
    }

    /// <summary>
    /// Where the statuses of a sprint's tasks are kept: its default project, or the sprint itself
    /// when it is a custom task list.
    /// </summary>
    private (EntityTypes EntityType, long EntityId)? GetSprintStatusContext(ProjectSprint sprint)
    {
        if (sprint.Flags != ProjectFlags.Default)
        {
            return (EntityTypes.TaskCustomList, sprint.Id);
        }

        var project = FindDefaultProject(sprint.ProjectId);
        return project == null ? null : (EntityTypes.Project, project.Id);
    }

    private (EntityTypes EntityType, long EntityId)? GetEntityStatusContext(long entityId, EntityTypes entityType,
        User user, AccessType accessType)
    {
        switch (entityType)
        {
            case EntityTypes.Project:
                CheckRights(user, entityId, accessType);
                var project = FindDefaultProject(entityId);
                return project == null ? null : (EntityTypes.Project, project.Id);
            case EntityTypes.Sprint:
            case EntityTypes.TaskCustomList:
                var sprint = _projectSprintRepository.GetById(entityId)
                    ?? throw new ApiException(ApiStatusCode.NotFound, $"Sprint not found {entityId}");
                CheckRights(user, sprint.ProjectId, accessType);
                return GetSprintStatusContext(sprint);
            default:
                return (entityType, entityId);
        }
    }

    /// <summary>
    /// Checks the user's rights on the project that owns statuses of the given entity.
    /// </summary>
    private void CheckStatusOwnerRights(long entityId, EntityTypes entityType, User user, AccessType accessType)
    {
        switch (entityType)
        {
            case EntityTypes.Project:
                CheckRights(user, entityId, accessType);
                break;
            case EntityTypes.Sprint:
            case EntityTypes.TaskCustomList:
                var sprint = _projectSprintRepository.GetById(entityId)
                    ?? throw new ApiException(ApiStatusCode.NotFound, $"Sprint not found {entityId}");
                CheckRights(user, sprint.ProjectId, accessType);
                break;
            default:
                throw new ApiException(ApiStatusCode.BadRequest, $"Statuses of {entityType} are not supported");
        }
    }

    /// <summary>
    /// The project whose statuses apply to the given one: the nearest project up the tree that uses
    /// its own statuses (UseCustomStatus), or the topmost one. Null when the project does not exist.
    /// </summary>
    private Project FindDefaultProject(long projectId)
    {
        var project = GetProject(projectId);
        var visited = new HashSet<long>();
        while (project != null
               && project.Flags != ProjectFlags.UseCustomStatus
               && project.ParentId.HasValue
               && visited.Add(project.Id))
        {
            var parent = GetProject(project.ParentId.Value);
            if (parent == null)
            {
                break;
            }

            project = parent;
        }

        return project;
    }

    /// <summary>
    /// Makes sure every owner of the given statuses has a default status of the kind new tasks get:
    /// when none is flagged, the first one by order becomes the default.
    /// </summary>
    private void CheckProjectDefaultStatus(List<ProjectStatusType> statusTypes)
    {
        if (!statusTypes.FastAny())
        {
            return;
        }

        foreach (var group in statusTypes
                     .Where(x => !x.IsDeleted && x.Type == DefaultStatusKind)
                     .GroupBy(x => (x.EntityId, x.EntityType)))
        {
            var stored = _projectRepository.GetStatusTypes([group.Key.EntityId], group.Key.EntityType, false, false,
                DefaultStatusKind);
            if (stored.Count == 0 || stored.Any(x => x.IsDefault))
            {
                continue;
            }

            var first = stored.OrderBy(x => x.Order).ThenBy(x => x.Id).First();
            _projectRepository.ChangeProjectDefaultStatus(first.Id, group.Key.EntityId, group.Key.EntityType,
                DefaultStatusKind);
        }
    }

    /// <summary>
    /// After a project changed its Flags, the sprints below it may take their statuses from another
    /// project: their tasks get the matching status of the new set.
    /// </summary>
    private void CheckAndUpdateStatusesDownTree(long projectId, User user)
    {
        var projectIds = _projectRepository.GetRecursiveChildren([projectId]) ?? new List<long>();
        projectIds.Add(projectId);

        var sprints = _projectSprintRepository.GetByRequest(new GetProjectTaskRequest
        {
            ProjectIds = projectIds.Distinct().ToList(),
            NotCheckState = true,
            IncludeClosed = true,
            User = user
        });

        foreach (var sprint in sprints.Where(x => x.Flags == ProjectFlags.Default))
        {
            CheckAndUpdateSprintStatuses(sprint.Id, sprint.Flags, user.Id, sprint.ProjectId, null);
        }
    }

    /// <summary>
    /// Moves the tasks of a sprint whose status is not in the sprint's status set (after a move to
    /// another project or a change of flags) to the status of that set from the same pattern or
    /// with the same name, else to the default status. Each changed task gets a history entry.
    /// </summary>
    private void CheckAndUpdateSprintStatuses(long sprintId, ProjectFlags flags, long userId, long projectId,
        long? newProjectId)
    {
        if (flags != ProjectFlags.Default)
        {
            return;
        }

        var project = FindDefaultProject(newProjectId ?? projectId);
        if (project == null)
        {
            _logger.LogError("Cannot find project: {ProjectId}", newProjectId ?? projectId);
            return;
        }

        var validStatuses = _projectRepository.GetStatusTypes([project.Id], EntityTypes.Project);
        var validIds = validStatuses.Select(x => x.Id).ToHashSet();
        var defaultStatus = _projectRepository.GetEntityDefaultStatus(EntityTypes.Project, project.Id, DefaultStatusKind);

        var tasks = _projectTaskRepository.GetByRequest(new GetProjectTaskRequest
        {
            SprintIds = [sprintId],
            NotCheckState = true,
            IncludeClosed = true
        }).ToList();

        var outOfContext = tasks
            .Where(x => x.Status.HasValue && !validIds.Contains(x.Status.Value))
            .Select(x => x.Status!.Value)
            .Distinct()
            .ToList();
        if (outOfContext.Count == 0)
        {
            return;
        }

        var oldStatuses = _projectRepository.GetStatusTypes(outOfContext, true).ToDictionary(x => x.Id);
        foreach (var oldStatusId in outOfContext)
        {
            oldStatuses.TryGetValue(oldStatusId, out var oldStatus);
            var newStatus = oldStatus == null
                ? null
                : validStatuses.FirstOrDefault(x => oldStatus.PatternId.HasValue && x.PatternId == oldStatus.PatternId)
                  ?? validStatuses.FirstOrDefault(x => x.Type == oldStatus.Type && x.Name == oldStatus.Name);
            newStatus ??= defaultStatus;
            if (newStatus == null)
            {
                _logger.LogError("Cannot find default status for EntityType={EntityTypes} EntityId={EntityId}",
                    EntityTypes.Project, project.Id);
                continue;
            }

            var changed = _projectTaskRepository.UpdateStatus(oldStatusId, newStatus.Id, null, sprintId);
            foreach (var taskId in changed)
            {
                var task = tasks.FirstOrDefault(x => x.Id == taskId);
                SaveActivityWithoutNotification(oldStatusId, newStatus.Id, userId, taskId,
                    task?.ProjectId ?? newProjectId ?? projectId, ProjectTaskActivityPropertyName.Status,
                    ProjectTaskActivityType.ChangeStatus);
            }
        }
    }
}
