/*
 * Implements the project-service operations that check a user's rights and then write projects,
 * sprints, attachments and tasks through the repositories. Every write here follows a CheckRights
 * call, and UpdateProjectOrder also reads the old parent and order from the Project that call
 * returns. Saving a sprint fills defaults on creation and keeps stored fields on update. A custom
 * task list gets its own set of statuses. Export and invite do no work themselves: they validate,
 * record a task where one is needed, and publish a message on the bus. Most writes end by clearing
 * the cache.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects.Entities;
using UpdateOrderRequest = Storage.Server.Dal.Projects.Entities.UpdateOrderRequest;

namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// Rights helpers, project order, sprints, attachments, task lists, export, invites and the
/// reset of a user's or role's tasks when their access to projects is revoked.
/// </summary>
public sealed partial class ProjectService
{
    /// <summary>
    /// Delegates to the access-right service. The default asks only for Read, and bypassCache is
    /// passed through unchanged.
    /// </summary>
    private Project CheckRights(User user, long projectId, AccessType accessType = AccessType.Read, bool bypassCache = false) =>
        _projectAccessRightService.CheckRights(user, projectId, accessType, bypassCache);

    /// <summary>
    /// The same delegation for deep rights, with Write as the default access.
    /// </summary>
    private Project CheckDeepRights(User user, long projectId, AccessType accessType = AccessType.Write) =>
        _projectAccessRightService.CheckDeepRights(user, projectId, accessType);

    private void SaveSettings(ProjectSettingsModel settings, long projectId)
    {
        // A null settings object means nothing is saved, and the stored settings stay as they are.
        if (settings != null)
        {
            _projectSettingsService.Save(projectId, settings);
        }
    }

    public AccessRightBase GetMaxAccessRights(User user, long projectId)
    {
        ArgumentNullException.ThrowIfNull(user);

        // .Result blocks the caller until the rights query finishes. The method returns null when
        // no response comes back or when the project id has no entry in GetMaxAccessRights.
        var response = _accessRightsService.GetRightsAsync(user, EntityTypes.Project).Result;
        return response != null && response.GetMaxAccessRights().TryGetValue(projectId, out var right) ? right : null;
    }

    public void UpdateProjectOrder(long id, long? newParentId, long newOrder, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Write access to the moved project is required, and its current ParentId and Order feed
        // the repository request below.
        var project = CheckRights(user, id, AccessType.Write);

        if (newOrder < 0)
            throw new ApiException(ApiStatusCode.NotAcceptable, "Order cannot be < 0");

        // The new parent also needs Write. A null newParentId moves the project to top level and
        // skips these checks.
        if (newParentId.HasValue)
        {
            if (newParentId.Value == id)
                throw new ApiException(ApiStatusCode.BadRequest, "Project can not be parent of itself");

            CheckRights(user, newParentId.Value, AccessType.Write);

            // A project can not move under one of its own children.
            var children = _projectRepository.GetRecursiveChildren([id]);
            // If the target is a descendant, the move would make a cycle, e.g. moving 3 under 8
            // while 8 sits under 3.
            if (children != null && children.Contains(newParentId.Value))
                throw new ApiException(ApiStatusCode.BadRequest, "Project can not be moved under its child");
        }

        // The request carries both the old position (ParentId and Order from the stored project)
        // and the new one (NewParentId and NewOrder from the caller).
        _projectRepository.UpdateOrder(new UpdateOrderRequest
        {
            Id = id,
            ParentId = project.ParentId,
            NewParentId = newParentId,
            Order = project.Order,
            NewOrder = newOrder
        });

        // A move to another parent may change the root of the moved project.
        if (project.ParentId != newParentId)
        {
            // The project is reloaded after UpdateOrder rather than reusing the copy returned by
            // CheckRights, which still holds the old position.
            var moved = GetProject(id);
            if (moved != null)
            {
                // A move to top level sets RootProjectId to null. Otherwise it takes the id of
                // whatever GetRoot returns for the new parent, e.g. if GetRoot(7) returns project
                // 1, the moved project gets 1.
                moved.RootProjectId = newParentId.HasValue ? _projectRepository.GetRoot(newParentId.Value)?.Id : null;
                _projectRepository.Save(moved);
            }
        }

        // This runs after every successful reorder, whether or not the parent changed.
        ClearCache(user);
    }

    public SprintModel Save(SprintModel item, User user)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(user);

        if (string.IsNullOrWhiteSpace(item.Name))
            throw new ApiException(ApiStatusCode.BadRequest, "sprint.Name can not be empty");

        CheckRights(user, item.ProjectId, AccessType.Write);

        // An Id of 0 marks a new sprint. Any other id must exist, and the stored sprint is loaded
        // so its fields can be kept.
        var isNew = item.Id == 0;
        ProjectSprint stored = null;
        if (isNew)
        {
            // On creation the author is always the caller. State defaults to ReadyToDo and Order
            // to the project's next order, each only when the caller left it null.
            item.AuthorId = user.Id;
            item.State ??= ProjectState.ReadyToDo;
            item.Order ??= _projectSprintRepository.GetNextOrder(item.ProjectId);
        }
        else
        {
            stored = _projectSprintRepository.GetById(item.Id)
                ?? throw new ApiException(ApiStatusCode.NotFound, $"Sprint not found {item.Id}");
            // Moving a sprint to another project goes through UpdateSprintOrder.
            if (stored.ProjectId != item.ProjectId)
                throw new ApiException(ApiStatusCode.NotAcceptable, "Use UpdateSprintOrder to move a sprint to another project");

            // AuthorId and DeleteUserId always come from the stored sprint, so a caller cannot
            // change them here. State and Order keep their stored values only when the caller
            // leaves them null.
            item.AuthorId = stored.AuthorId;
            item.State ??= stored.State;
            item.Order ??= stored.Order;
            item.DeleteUserId = stored.DeleteUserId;
        }

        // The saved entity, not the incoming item, decides the flags checked below.
        var saved = _projectSprintRepository.Save(MapSprintModel(item));

        if (saved.Flags != ProjectFlags.Default)
        {
            // A custom task list keeps its own statuses: the given ones, or on creation a copy of
            // the statuses of its default project.
            var statuses = item.TaskStatuses;
            if (!statuses.FastAny() && isNew)
            {
                var project = FindDefaultProject(saved.ProjectId);
                // With no default project, the new list starts with no statuses.
                statuses = project == null
                    ? new List<ProjectStatusType>()
                    : _projectRepository.GetStatusTypes([project.Id], EntityTypes.Project);
                foreach (var status in statuses)
                {
                    // PatternId records which project status a copy came from, unless it is
                    // already set. Id 0 marks each copy as new, the same convention used for
                    // sprints above.
                    status.PatternId ??= status.Id;
                    status.Id = 0;
                }
            }

            SaveTaskStatuses(statuses, EntityTypes.TaskCustomList, saved.Id);
            // Statuses are read back after saving, so the default-status check sees the stored
            // set.
            CheckProjectDefaultStatus(_projectRepository.GetStatusTypes([saved.Id], EntityTypes.TaskCustomList));
        }
        else if (stored != null && stored.Flags != saved.Flags)
        {
            // Only an existing sprint whose flags changed to Default gets its statuses rechecked.
            // A new Default sprint skips both branches.
            CheckAndUpdateSprintStatuses(saved.Id, saved.Flags, user.Id, saved.ProjectId, null);
        }

        ClearCache(user);
        return MapSprintModel(saved);
    }

    public SprintModel GetSprint(string name, long projectId)
    {
        var sprint = _projectSprintRepository.GetByName(name, projectId);
        // Returns null when no sprint of that name exists in the project.
        return sprint == null ? null : MapSprintModel(sprint);
    }

    public ProjectAttachment Save(ProjectAttachment item, User user)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(user);

        long? taskId = null;
        // The switch decides which project the attachment belongs to and which task, if any, it
        // touches. The caller's ProjectId is always overwritten.
        switch (item.EntityType)
        {
            case EntityTypes.ProjectTask:
                // GetProjectTask with Write checks the caller's rights on the task itself.
                var task = GetProjectTask(item.EntityId, user, AccessType.Write);
                item.ProjectId = task.ProjectId;
                taskId = task.Id;
                break;
            case EntityTypes.Project:
                CheckRights(user, item.EntityId, AccessType.Write);
                item.ProjectId = item.EntityId;
                break;
            case EntityTypes.ProjectTaskActivity:
                // For an activity, rights are checked on the activity's project, and the
                // activity's task is the one touched below.
                var activity = _projectTaskActivityRepository.GetById(item.EntityId)
                    ?? throw new ApiException(ApiStatusCode.NotFound, $"Activity not found {item.EntityId}");
                CheckRights(user, activity.ProjectId, AccessType.Write);
                item.ProjectId = activity.ProjectId;
                taskId = activity.TaskId;
                break;
            default:
                throw new ApiException(ApiStatusCode.BadRequest, "Not found case");
        }

        // Rights to the file are checked separately from rights to the entity, so both must hold.
        if (!_fileService.HasRights(item.FileId, user))
            throw new ApiException(ApiStatusCode.NotAcceptable, $"No rights to the file {item.FileId}");

        // An OwnerId of 0 means none was given, and the caller becomes the owner.
        if (item.OwnerId == 0)
        {
            item.OwnerId = user.Id;
        }

        var saved = _projectAttachmentRepository.Save(item);

        // Only task attachments set the HasAttachment flag. Activity attachments still touch their
        // task below.
        if (item.EntityType == EntityTypes.ProjectTask && taskId.HasValue)
        {
            _projectTaskRepository.UpdateHasAttachment(taskId.Value, true);
        }

        if (taskId.HasValue)
        {
            _projectTaskRepository.Touch([taskId.Value]);
        }

        return saved;
    }

    public async Task<List<ProjectTaskModel>> GetAsync(GetProjectTaskRequest request, bool includePerformers = false)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request made for a user reads only projects the user may read.
        if (request.User != null && request.ProjectIds.FastAny())
        {
            // Distinct avoids checking the same project twice. A request without a user or without
            // project ids skips the check entirely.
            foreach (var projectId in request.ProjectIds.Distinct())
            {
                CheckRights(request.User, projectId, AccessType.Read);
            }
        }

        var tasks = (await _projectTaskRepository.GetAsync(request).ConfigureAwait(false)).ToList();
        var result = new List<ProjectTaskModel>(tasks.Count);
        // An empty result returns before the performer and attribute queries run.
        if (tasks.Count == 0)
        {
            return result;
        }

        var ids = tasks.Select(x => x.Id).ToList();
        Dictionary<long, List<long>> performers = null;
        if (includePerformers)
        {
            // Performer rows are grouped per task with duplicate user ids removed, e.g. rows (task
            // 5, user 2), (5, 2) and (5, 9) give task 5 the list [2, 9].
            performers = (await _projectTaskRepository.GetPerformersByTaskIdsAsync(ids).ConfigureAwait(false))
                .GroupBy(x => x.TaskId)
                .ToDictionary(x => x.Key, x => x.Select(p => p.UserId).Distinct().ToList());
        }

        Dictionary<long, List<ProjectTaskAttributeValue>> attributes = null;
        if (request.IncludeAllAttributes == true)
        {
            // The attributes of all fetched tasks are loaded in one call and grouped by task id.
            attributes = _projectTaskAttributeRepository.GetByTaskIds(ids, new List<long>())
                .GroupBy(x => x.TaskId)
                .ToDictionary(x => x.Key, x => x.ToList());
        }

        foreach (var task in tasks)
        {
            var model = task.MapProjectTaskModel();
            if (performers != null)
            {
                // When performers were requested, a task with none gets an empty list. Otherwise
                // Performers stays as the mapping set it.
                model.Performers = performers.TryGetValue(task.Id, out var userIds) ? userIds : new List<long>();
            }

            // Tasks without attribute rows keep the Attributes the mapping gave them.
            if (attributes != null && attributes.TryGetValue(task.Id, out var values))
            {
                model.Attributes = values;
            }

            result.Add(model);
        }

        return result;
    }

    public UserTask Export(ExportProjectTasksRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var user = request.User;
        ArgumentNullException.ThrowIfNull(user, nameof(user));

        if (!request.ProjectIds.FastAny())
            throw new ApiException(ApiStatusCode.BadRequest, "Project is not specified");

        // Rights are checked before anything is saved or published, so a refused export leaves
        // no task record.
        foreach (var id in request.ProjectIds.Distinct())
        {
            CheckRights(user, id, AccessType.Read);
        }

        // The whole request is serialized into the task's Json, and the caller is both the owner
        // and the user.
        var task = new UserTask
        {
            OwnerId = user.Id,
            Status = UserTaskStatus.Created,
            Type = UserTaskType.TaskExport,
            Json = JsonConvert.SerializeObject(request),
            UserId = user.Id
        };

        // The task is saved before publishing, so the message carries the stored task and a failed
        // save publishes nothing.
        _taskRepository.Save(task);
        _singleRmqBus.Publish(new ExportProjectTaskMessage { Request = request, Task = task });
        return task;
    }

    public void SendInvite(LinkDataModel link, string email, User user)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(user);

        // Blank input is rejected first, then MailAddress.TryCreate validates the trimmed address.
        if (string.IsNullOrWhiteSpace(email) || !MailAddress.TryCreate(email.Trim(), out var address))
            throw new ApiException(ApiStatusCode.BadRequest, "Email is not valid");

        // Link is used when it is not null, and Url only otherwise. A Link that is empty or
        // whitespace is not replaced by Url, so it fails the check below.
        var url = link.Link ?? link.Url;
        if (string.IsNullOrWhiteSpace(url))
            throw new ApiException(ApiStatusCode.BadRequest, "Link is empty");

        // The sender shown is the user's name, or the login when the name is blank.
        var from = string.IsNullOrWhiteSpace(user.Name) ? user.Login : user.Name;
        var subject = $"{from} invites you to a project";
        var text = $"{from} invites you to a project: {url}";
        // Only the HTML body encodes the name and URL. The plain-text body uses them as they are.
        var html = $"<p>{WebUtility.HtmlEncode(from)} invites you to a project:</p>" +
                   $"<p><a href=\"{WebUtility.HtmlEncode(url)}\">{WebUtility.HtmlEncode(url)}</a></p>";

        // ToName also gets the bare address.
        _singleRmqBus.Publish(new SendInviteEmailMessage
        {
            ToEmail = address.Address,
            ToName = address.Address,
            Subject = subject,
            TextBody = text,
            HtmlBody = html
        });
    }

    public void ResetUser(ICollection<long> projectIds, long userId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // An empty project list makes the call do nothing.
        if (!projectIds.FastAny())
        {
            return;
        }

        // The user loses the tasks of these projects: no longer their performer.
        _projectTaskRepository.ResetUser(projectIds, userId);
        // Both the reset user's cache and the acting user's cache are cleared.
        ClearCache(new List<long> { userId, user.Id });
    }

    public void ResetRole(ICollection<long> projectIds, ICollection<long> roles, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Nothing happens unless both project ids and roles are given.
        if (!projectIds.FastAny() || !roles.FastAny())
        {
            return;
        }

        _projectTaskRepository.ResetRole(projectIds, roles);
        // Only the acting user's cache is cleared here, unlike in ResetUser.
        ClearCache(user);
    }
}
