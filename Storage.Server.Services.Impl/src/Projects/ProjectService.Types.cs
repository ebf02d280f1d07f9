/*
 * Manages task types and task links for projects. Type listings hide any type that another type
 * uses as its pattern, and attach each type's image as base64 through a cache. Deleting types
 * first moves their tasks to a bug type of the same project and records an activity for each moved
 * task. Saving types checks rights and rejects duplicate names per project. Saving a link checks
 * write access on both tasks' projects and records an activity on each task.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Impl.Projects;

public sealed partial class ProjectService
{
    /// <summary>
    /// The requested ids are widened with their parent projects and filtered to those the user can
    /// read, so types come only from allowed projects.
    /// </summary>
    public List<ProjectTaskType> GetTypesWithHierarchy(ProjectIdsRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        var views = _projectRepository.GetDistinctWithParents(request.Ids);
        var allowedProjects = _projectAccessRightService.HasRights(user, views, AccessType.Read, true);

        var types = _projectTaskRepository.GetTypes(new ProjectIdsRequest
        {
            Ids = allowedProjects.Select(x => x.Id).ToList(),
            IsDeleted = request.IsDeleted
        });

        var result = new List<ProjectTaskType>(types.Count);
        // A type whose Id is some other type's PatternId is skipped. Example: type 3 has PatternId
        // 1, so type 1 is left out and type 3 is returned.
        var patternTypes = types.Where(x => x.PatternId != null).Select(x => x.PatternId!.Value).Distinct().ToArray();

        foreach (var type in types)
        {
            // FastAny skips the linear Contains scan when no type has a pattern.
            if (patternTypes.FastAny() && patternTypes.Contains(type.Id))
            {
                continue;
            }

            var base64 = GetImageBase64(type.ImageId);
            type.ImageBase64 = base64;
            result.Add(type);
        }

        return result;
    }

    public List<ProjectTaskType> GetTypes(long projectId, User user)
    {
        CheckRights(user, projectId);
        var types = _projectTaskRepository.GetTypes(projectId);
        var items = new List<ProjectTaskType>(types.Count);
        // Applies the same pattern filtering as GetTypesWithHierarchy, but for one project after a
        // rights check.
        var patternTypes = types.Where(x => x.PatternId.HasValue).Select(x => (long)x.PatternId!).Distinct().ToArray();
        foreach (var type in types)
        {
            if (patternTypes.FastAny() && patternTypes.Contains(type.Id))
            {
                continue;
            }

            var base64 = GetImageBase64(type.ImageId);
            type.ImageBase64 = base64;
            items.Add(type);
        }

        return items;
    }

    /// <summary>
    /// Default types are the ones the repository returns for project id 0; the user argument is not
    /// used.
    /// </summary>
    public List<ProjectTaskType> GetDefaultTypes(User user) =>
        _projectTaskRepository.GetTypes(0);

    public void DeleteTypes(ICollection<long> ids, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var types = _projectTaskRepository.GetTypesByIds(new ProjectIdsRequest { Ids = ids });
        // Rights are checked for every affected project before any change, so one refusal stops
        // the whole deletion. Groups with no project id skip the check.
        var foundProjects = types.GroupBy(x => x.ProjectId).ToList();

        foreach (var foundProject in foundProjects)
        {
            if (!foundProject.Key.HasValue)
            {
                continue;
            }

            CheckRights(user, foundProject.Key.Value);
        }

        foreach (var type in foundProjects)
        {
            // A group without a project id falls back to 0 here, the same id GetDefaultTypes
            // reads.
            var projectTypes = _projectTaskRepository.GetTypes(type.Key.GetValueOrDefault());
            var defType = projectTypes.FirstOrDefault(x => x.Type == EProjectTaskType.Bug);
            // The first bug type found is refined to a type of this project that either uses it as
            // a pattern or is itself a bug; if there is none, the first pick stays.
            defType = projectTypes.FirstOrDefault(x => ((x.PatternId == defType?.Id) || x.Type == EProjectTaskType.Bug) && x.ProjectId == type.Key) ?? defType;
            // любой Дефект
            defType ??= projectTypes.FirstOrDefault(x => x.Type == EProjectTaskType.Bug);
            if (defType != null)
            {
                // These are the ids of the types being deleted in this group. UpdateType moves
                // their tasks to defType.
                var tasksIds = type.Select(x => x.Id).ToList();
                var updatedIds = _projectTaskRepository.UpdateType(tasksIds, defType.Id);
                foreach (var change in updatedIds)
                {
                    // UpdateType returns each moved task's id and its old type id.
                    SaveActivityWithoutNotification(change.Item2, defType.Id, user.Id, change.Item1,
                        type.Key.GetValueOrDefault(), "TypeId", ProjectTaskActivityType.ChangeTask);
                }

                // The level check avoids building the log call when Information logging is off.
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Set default taskId : {DefTypeId}", defType.Id);
                }
            }
        }

        // All requested types are deleted after the reassignment, including types in groups where
        // no bug type was found and no tasks were moved.
        _projectTaskRepository.DeleteTypes(ids);
    }

    private string GetImageBase64(long? imageId)
    {
        // The cache key is an underscore plus the id. Example: image 42 uses "_42", and a null id
        // uses "_".
        var key = $"_{imageId}";
        var base64 = _projectCacheService.GetBase64(key);
        if (!string.IsNullOrWhiteSpace(base64))
        {
            return base64;
        }

        // On a cache miss the whole file is read into memory, encoded and cached. With no image id
        // or no stream, the method returns the empty or null cached result.
        if (imageId.HasValue)
        {
            var stream = _fileService.GetStream(imageId.Value);
            if (stream != null)
            {
                var st = new byte[stream.Length];
                stream.ReadAsync(st, 0, st.Length).Wait();
                base64 = Convert.ToBase64String(st);
                _projectCacheService.SetBase64(key, base64);
            }
        }

        return base64!;
    }

    public ProjectTaskType[] Save(ProjectTaskType[] types, User user)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(user);

        // Every distinct project is checked for rights, and its existing types are loaded, before
        // any type is saved. A null project id fails with BadRequest.
        var projects = types.Select(x => x.ProjectId).Distinct().ToList();
        var existsTypes = new Dictionary<long, List<ProjectTaskType>>();
        foreach (var projectId in projects)
        {
            if (!projectId.HasValue)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Project id can not be null");
            }

            var p = projectId.Value;
            CheckRights(user, p);
            existsTypes[p] = _projectTaskRepository.GetTypes(p);
        }

        foreach (var type in types)
        {
            if (type.ProjectId != null)
            {
                var existsType = existsTypes[type.ProjectId.Value];
                // Only new types (Id 0) are checked for duplicate names. The check ignores case
                // and skips deleted types.
                if (type.Id == 0 && existsType.Any(x => x.Name.Equals(type.Name, StringComparison.OrdinalIgnoreCase) && !x.IsDeleted))
                {
                    throw new ApiException(ApiStatusCode.Conflict,
                        $"Already exists type with name {type.Name} on project {type.ProjectId}");
                }

                var list = new List<ProjectTaskType> { type };

                // проверяем, можно ли установить картинку
                if (type.ImageId != null && CheckImageRights(user, type.ImageId))
                {
                    type.ImageId = null;
                }

                // Each type is saved on its own as a one-element list.
                _projectTaskRepository.Save(list);
            }
        }

        return types;
    }

    public List<Project> GetProjects(ICollection<long> ids) =>
        _projectRepository.GetByIds(ids);

    public ProjectTaskLink SaveLink(ProjectTaskLink item, User user)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(user);

        // Both tasks are loaded through the user, and a missing one fails with NotFound before any
        // rights check.
        var fromTask = _projectTaskRepository.GetById(item.FromId, user);
        if (fromTask == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Task not found {item.FromId}");
        }

        var toTask = _projectTaskRepository.GetById(item.ToId, user);
        if (toTask == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Task not found {item.ToId}");
        }

        // Write access is required on both projects. The link takes the target task's project as
        // its ProjectId.
        CheckDeepRights(user, fromTask.ProjectId, AccessType.Write);
        var toProject = CheckDeepRights(user, toTask.ProjectId, AccessType.Write);

        item.ProjectId = toProject.Id;

        _projectTaskRepository.SaveLink(item);

        // The link is serialized after it is saved. Both tasks get an AddLink activity with the
        // same description and JSON.
        var activity = new ProjectTaskActivity
        {
            AuthorId = user.Id,
            TaskId = fromTask.Id,
            ProjectId = fromTask.ProjectId,
            Type = ProjectTaskActivityType.AddLink,
            Description = $"Add link from {fromTask.Id}=>{toTask.Id}; {item.Type}",
            Json = Newtonsoft.Json.JsonConvert.SerializeObject(item)
        };
        _projectTaskActivityRepository.Save(activity);

        activity = new ProjectTaskActivity
        {
            AuthorId = user.Id,
            TaskId = toTask.Id,
            ProjectId = toTask.ProjectId,
            Type = ProjectTaskActivityType.AddLink,
            Description = $"Add link from {fromTask.Id}=>{toTask.Id}; {item.Type}",
            Json = Newtonsoft.Json.JsonConvert.SerializeObject(item)
        };
        _projectTaskActivityRepository.Save(activity);

        // The MCP log reuses the target task's activity description, which matches the source
        // task's one.
        LogMcpTaskAction(user.Id, "task_link_add", fromTask.Id, "AddLink", activity.Description);

        return item;
    }
}
