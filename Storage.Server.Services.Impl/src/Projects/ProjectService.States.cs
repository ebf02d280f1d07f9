/*
 * Moves projects, sprints and tasks between lifecycle states, deletes projects, changes task
 * statuses and reads task activity history. State changes check access rights, clear favorites
 * when an item is archived or deleted, and write the new state through the repositories. When the
 * target state is Created or Archived, a second pass runs: items that were in FromArchived,
 * FromDeleted or ChildFromArchived get a final state that AddItem picks from their parent's state.
 * Task status changes save a ProjectTaskActivity, store new mentions and publish a
 * ProjectTaskChangedMessage, and each change also gets an MCP audit entry.
 */
using System.Data;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.CustomViews;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Settings;
using Storage.Server.Services.Files;
using Storage.Server.Services.McpAudit;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.UserFavorites.Helpers;

namespace Storage.Server.Services.Impl.Projects;

public sealed partial class ProjectService : IProjectService, IDisposable
{
    /// <summary>
    /// Sets every sprint in ids to state after a Delete-rights check on the owning projects. The
    /// sprints are loaded before the update, and their State as loaded feeds both the audit text
    /// and the restore pass below.
    /// </summary>
    public void ChangeSprintState(ICollection<long> ids, User user, ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(user);
        
        List<ProjectSprint> sprints = _projectSprintRepository.Get(ids);
        List<long> projectIds = sprints.Select(x => x.ProjectId).Distinct().ToList();

        // Checked against Delete rights on every project that owns one of the requested sprints,
        // before anything is written.
        _projectAccessRightService.HasRights(user, projectIds, AccessType.Delete);
        
        // Only archiving and the deleted or restore-marked states clear favorites; a plain Created
        // does not.
        if (state is ProjectState.Archived or ProjectState.FromDeleted or ProjectState.Deleted or ProjectState.FromArchived or ProjectState.ChildFromArchived)
        {
            _userFavoritesCleanupHelper.RemoveSprintsFromFavorites(ids.Distinct().ToList());
        }
        
        // Every requested id is written, including ids for which Get returned no sprint; the
        // restore pass below may overwrite some of these rows again.
        _projectSprintRepository.UpdateState(ids, state);

        foreach (ProjectSprint sprint in sprints)
        {
            // One audit entry per loaded sprint, with Result as old->new, e.g.
            // FromArchived->Created.
            _mcpAuditService.Log(new McpActionLog
            {
                UserId = user.Id,
                ToolName = "board_state_changed",
                EntityType = EntityTypes.Sprint,
                EntityId = sprint.Id,
                OperationType = "ChangeState",
                Result = $"{sprint.State}->{state}"
            });
        }

        // Restore pass: a sprint coming back from a marked state does not simply keep the
        // requested state, because AddItem picks it from the owning project's state. Example: a
        // FromArchived sprint under a Created project, restored with Created, ends up Archived;
        // under an Archived project it ends up Closed.
        if (state is ProjectState.Created or ProjectState.Archived)
        {
            List<Tuple<long, ProjectState>> groupState = new();
            foreach (ProjectSprint sprint in sprints)
            {
                // Sprints with no state, or with a state outside the three marked ones, keep the
                // state written above.
                if (sprint.State != null && CheckRestore(sprint.State))
                {
                    AddItem(GetProject(sprint.ProjectId).State, sprint.State.Value, groupState, sprint.Id);
                }
            }

            if (groupState.FastAny())
            {
                // One UpdateState call per target state, overwriting the state just written for
                // those sprints.
                foreach (var item in groupState.GroupBy(x => x.Item2))
                {
                    _projectSprintRepository.UpdateState(item.Select(x => x.Item1).ToList(), item.Key);
                }
            }
        }
    }

    /// <summary>
    /// True only for the three marked states FromArchived, FromDeleted and ChildFromArchived; null
    /// gives false.
    /// </summary>
    private static bool CheckRestore(ProjectState? projectState) => projectState is ProjectState.ChildFromArchived or ProjectState.FromArchived or ProjectState.FromDeleted;

    /// <summary>
    /// Unlike sprints, tasks the user cannot write to are dropped without error as long as at least
    /// one owning project allows Write; if none does, the whole call fails with NotAccessChange.
    /// </summary>
    public void ChangeTaskState(ICollection<long> ids, User user, ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Tasks are loaded before the update, so their current State is still available for the
        // audit and restore steps.
        List<ProjectTask> tasks = _projectTaskRepository.GetByIds(ids, user);
        List<long> projectIds = tasks.Select(x => x.ProjectId).Distinct().ToList();

        var allowedProjects = _projectAccessRightService.HasRights(user, projectIds, AccessType.Write);
        if (allowedProjects.FastAny())
        {
            HashSet<long> allowedProjectIds = allowedProjects.Select(x => x.Id).ToHashSet();
            tasks = tasks.Where(x => allowedProjectIds.Contains(x.ProjectId)).ToList();
            _projectTaskRepository.UpdateState(tasks.Select(x => x.Id).Distinct().ToList(), state, user.Id);

            foreach (ProjectTask task in tasks)
            {
                LogMcpTaskAction(user.Id, "task_state_changed", task.Id, "ChangeState", $"{task.State}->{state}");
            }

            // Same restore pass as for sprints, but here the parent is the task's sprint. A
            // FromDeleted task in a Created sprint becomes Created, and one in an Archived or
            // Closed sprint becomes Closed.
            if (state is ProjectState.Created or ProjectState.Archived)
            {
                List<Tuple<long, ProjectState>> groupState = new();
                foreach (ProjectTask task in tasks)
                {
                    ProjectState currentState = task.State;
                    if (CheckRestore(currentState))
                    {
                        // A task without a sprint has no parent state to consult, so it keeps the
                        // requested state.
                        if (task.SprintId != null)
                        {
                            // One sprint lookup per restored task.
                            ProjectState? boardState = _projectSprintRepository.GetById(task.SprintId.Value).State;
                            AddItem(boardState, currentState, groupState, task.Id);
                        }
                    }
                }

                if (groupState.FastAny())
                {
                    foreach (var item in groupState.GroupBy(x => x.Item2))
                    {
                        _projectTaskRepository.UpdateState(item.Select(x => x.Item1).ToList(), item.Key, user.Id);
                    }
                }
            }
        }
        else
        {
            throw new ApiException(ApiStatusCode.NotAccessChange);
        }
    }

    /// <summary>
    /// Queues id with the state it should finally get, based on the parent's state, with the rules
    /// checked in order. A Created parent and a FromArchived item give Archived; an Archived or
    /// Closed parent gives Closed; any other item under a Created parent gives Created. Any other
    /// parent state, including null, queues nothing, so the item keeps what was written before.
    /// </summary>
    private static void AddItem(ProjectState? parentState, ProjectState currentState, List<Tuple<long, ProjectState>> groupState, long id)
    {
        if (parentState == ProjectState.Created && currentState == ProjectState.FromArchived)
        {
            groupState.Add(Tuple.Create(id, ProjectState.Archived));
        }
        else if (parentState is ProjectState.Archived or ProjectState.Closed)
        {
            groupState.Add(Tuple.Create(id, ProjectState.Closed));
        }
        else if (parentState == ProjectState.Created)
        {
            groupState.Add(Tuple.Create(id, ProjectState.Created));
        }
    }
    
    /// <summary>
    /// Changes the state of the given projects and all their descendants, then clears the user's
    /// cache. HasRights is asked for Delete rights, and the projects it returns, with their state
    /// as loaded before any update, drive the restore pass.
    /// </summary>
    public void ChangeProjectState(ICollection<long> ids, User user, ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(ids);

        ICollection<Project> projects = _projectAccessRightService.HasRights(user, ids, AccessType.Delete);
        // Descendants are gathered once, up front, from the original ids; checkStateProjectIds
        // holds both the roots and all descendants for the favorites cleanup.
        List<long> recursiveChildrenProjectIds = GetRecursiveChildren(ids)
            .Select(x => x.Id)
            .Distinct()
            .ToList();
        List<long> checkStateProjectIds = ids
            .Concat(recursiveChildrenProjectIds)
            .Distinct()
            .ToList();
        
        // Deduplicated only after the union above, so a repeated root id is written once.
        ids = ids.Distinct().ToList();

        if (state is ProjectState.Archived or ProjectState.FromDeleted or ProjectState.Deleted or ProjectState.FromArchived or ProjectState.ChildFromArchived)
        {
            _userFavoritesCleanupHelper.RemoveProjectsFromFavorites(checkStateProjectIds);

            // Every state except Undefined is requested, so favorites are cleared for all sprints
            // of the affected projects whatever the sprints' own state.
            List<ProjectState> states = Enum.GetValues<ProjectState>().Where(x => x != ProjectState.Undefined).ToList();
            IEnumerable<ProjectSprint> projectSprints = _projectSprintRepository.GetByRequest(new Contracts.Projects.GetProjectTaskRequest { ProjectIds = checkStateProjectIds, States = states });
            List<long> sprintIds = projectSprints.Select(x => x.Id).Distinct().ToList();

            _userFavoritesCleanupHelper.RemoveSprintsFromFavorites(sprintIds);
        }

        // Archiving sets the roots to Archived and every descendant to Closed, so only the roots
        // record that they were archived directly.
        if (state == ProjectState.Archived)
        {
            _projectRepository.UpdateState(ids, state, user.Id);
            _projectRepository.UpdateState(recursiveChildrenProjectIds, ProjectState.Closed, user.Id);

            List<Tuple<long, ProjectState>> groupState = new();
            // Restore pass over the projects HasRights returned. A root that was marked and has a
            // parent gets its final state from that parent, and its whole subtree is set to the
            // same state; a root without a parent stays Archived. Example: a FromDeleted root
            // under an Archived parent becomes Closed together with its descendants.
            foreach (Project project in projects)
            {
                if (CheckRestore(project.State))
                {
                    if (project.ParentId != null)
                    {
                        AddItem(GetProject(project.ParentId.Value).State, project.State, groupState, project.Id);
                    }
                }
            }

            if (groupState.FastAny())
            {
                foreach (var item in groupState.GroupBy(x => x.Item2))
                {
                    List<long> projectIds = item.Select(x => x.Item1).Distinct().ToList();

                    // The subtree is looked up again per group, because each group holds only part
                    // of the roots.
                    List<long> childrenIds = GetRecursiveChildren(projectIds)
                        .Select(x => x.Id)
                        .Distinct()
                        .ToList();
                    _projectRepository.UpdateState(projectIds, item.Key, user.Id);
                    _projectRepository.UpdateState(childrenIds, item.Key, user.Id);
                }
            }
        }
        else
        {
            // Any other state is applied to roots and descendants alike; this adds the roots to
            // the descendant list, which is not read afterwards.
            recursiveChildrenProjectIds.AddRange(ids);
            _projectRepository.UpdateState(recursiveChildrenProjectIds, state, user.Id);
        }

        // Runs on every path, after all writes.
        ClearCache(user);
    }

    /// <summary>
    /// Two-step delete driven by the project's current state. A live project (Created, or Archived,
    /// which shares its value with Closed) is only marked: the project becomes FromDeleted or
    /// FromArchived, and every descendant becomes Deleted or ChildFromArchived. A project already
    /// in one of those marked states is removed for good after a Delete-rights check. Any other
    /// state does nothing.
    /// </summary>
    private void DeleteProjectLocal(long id, User user, Project project)
    {
        // Удаляем только все вложенные проекты
        List<Project> projects = GetRecursiveChildren(new List<long> { id });

        switch (project.State)
        {
            case ProjectState.Created:
            case ProjectState.Archived: // Closed is the same value as Archived
                // Example: deleting a Created project with two nested children sets the project to
                // FromDeleted and both children to Deleted; an Archived project gives FromArchived
                // and ChildFromArchived instead.
                ProjectState newChildrenProjectState =  ProjectState.Deleted;
                List<long> childrenProjectIds = projects.Select(x => x.Id).ToList();
                
                ProjectState newCurrentProjectState = ProjectState.FromDeleted;
                if (project.State == ProjectState.Archived)
                {
                    newCurrentProjectState = ProjectState.FromArchived;
                    newChildrenProjectState = ProjectState.ChildFromArchived;
                }
                else if (project.State == ProjectState.Closed)
                {
                    newCurrentProjectState = ProjectState.FromArchived;
                    newChildrenProjectState = ProjectState.ChildFromArchived;
                }

                _projectRepository.UpdateState(new[] { id }, newCurrentProjectState, user.Id);
                _projectRepository.UpdateState(childrenProjectIds, newChildrenProjectState, user.Id);
                break;
            case ProjectState.Deleted:
            case ProjectState.FromArchived:
            case ProjectState.ChildFromArchived:
            case ProjectState.FromDeleted:
                // The rights check runs only on the permanent path. Children marked Deleted or
                // ChildFromArchived by an earlier marking pass land in this same branch when
                // recursed into.
                CheckRights(user, id, AccessType.Delete);
                // Вызываем удаление для каждого вложенного проекта
                // Only the direct children: each call removes its own subtree.
                foreach (Project childrenProject in projects.Where(x => x.ParentId == id))
                    DeleteProjectLocal(childrenProject.Id, user, childrenProject);

                // File ids are read from the attachment rows before those rows are deleted further
                // down, since afterwards the rows that point to the files are gone.
                List<long> fileIds = _projectAttachmentRepository.GetByProjectId(id).Select(x => x.FileId).ToList();
                _fileService.Delete(fileIds, true);
                _projectLabelRepository.DeleteByProjectId(id);
                _projectSprintRepository.DeleteByProjectId(id);
                _projectAttachmentRepository.DeleteByProjectId(id);
                _projectTaskActivityRepository.DeleteProject(id);
                _projectTaskRepository.DeleteByProjectId(id);
                _projectTaskRepository.DeletePerformer(id);
                // The project row is removed after its labels, sprints, attachments, activity and
                // tasks; links, settings and custom views keyed by the same id follow.
                _projectRepository.Delete(project.Id);
                _projectTaskRepository.DeleteLinks(project.Id);
                _projectSettingsService.Delete(project.Id);
            
                _customViewRepository.RemoveByEntity(id, EntityTypes.Project);
                break;
        }
    }

    /// <summary>
    /// Sets a task's status after a Write-access check, keeps ClosedDate in step with whether the
    /// status counts as closed, and records a ChangeStatus activity and an audit entry.
    /// </summary>
    public void UpdateTaskStatus(long taskId, long? status, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        ProjectTask projectTask = GetProjectTask(taskId, user, AccessType.Write);
        // to_close holds whether the status before the change is a closed status.
        bool to_close = IsClosedStatusId(projectTask.Status);
        // The user name is HTML-encoded before it goes into the stored description. A task with no
        // previous status gives text such as "->5", because a null long? formats as empty.
        string description = $"Status changed {projectTask.Status}->{status} by user {System.Net.WebUtility.HtmlEncode(user.Name)}";

        projectTask.Status = status;
        // ClosedDate is set only on an open-to-closed move and cleared only on a closed-to-open
        // move. Closed-to-closed keeps the original date, and open-to-open leaves it untouched.
        if (!to_close && IsClosedStatusId(status))
        {
            projectTask.ClosedDate = DateTime.UtcNow;
        }
        else if (to_close && !IsClosedStatusId(status))
        {
            projectTask.ClosedDate = null;
        }

        var activity = new ProjectTaskActivity
        {
            AuthorId = user.Id,
            TaskId = taskId,
            ProjectId = projectTask.ProjectId,
            Type = ProjectTaskActivityType.ChangeStatus,
            Description = description
        };

        // Checked after the in-memory changes but before anything is saved, so if this check
        // throws, nothing has been stored yet.
        CheckStatusInContext(status, projectTask.SprintId);

        // The activity is saved and the notification published before the task row itself is
        // saved.
        SaveTaskActivity(activity, projectTask, user);
        _projectTaskRepository.Save(projectTask);
        LogMcpTaskAction(user.Id, "task_status_changed", taskId, "ChangeStatus", description);
    }
    
    /// <summary>
    /// Saves the activity and stores a mention row for each mentioned user not already recorded for
    /// this activity. It then publishes a ProjectTaskChangedMessage unless sendNotification is
    /// false.
    /// </summary>
    private void SaveTaskActivity(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask? old = null, bool sendNotification = true)
    {
        _projectTaskActivityRepository.Save(projectTaskActivity);

        if (projectTaskActivity.MentionIds.FastAny())
        {
            // Existing mentions are looked up by the activity's Id after the save, so saving the
            // same activity again does not add duplicate mention rows for users already stored.
            var exists = _projectTaskActivityRepository.GetMentions(new List<long> { projectTaskActivity.Id }).Select(x => x.UserId).ToList();

            var mentionIds = projectTaskActivity.MentionIds.Where(mentionId => !exists.Contains(mentionId)).ToList();
            foreach (long mention in mentionIds)
            {
                var mentionEntity = new ProjectTaskMention
                {
                    ProjectId = projectTaskActivity.ProjectId,
                    EntityId = projectTaskActivity.Id,
                    EntityType = EntityTypes.ProjectTaskActivity,
                    OwnerId = user.Id,
                    TaskId = projectTaskActivity.TaskId,
                    UserId = mention
                };
                _projectTaskActivityRepository.Save(mentionEntity);
            }

            // MentionIds is narrowed to the newly added users, so the published message carries
            // only those; e.g. mentions 2 and 7, with 2 already stored, leave just 7.
            projectTaskActivity.MentionIds = mentionIds;
        }

        if (sendNotification)
        {
            _singleRmqBus.Publish(new ProjectTaskChangedMessage
            {
                OldProjectTask = old, 
                ProjectTask = task, 
                ProjectTaskActivity = projectTaskActivity, 
                User = user
            });
        }
    }

    /// <summary>
    /// Returns a task's activity history after a Read-access check on the task, with attachments
    /// and mentions attached to each model.
    /// </summary>
    public List<ProjectTaskActivityModel> Get(ProjectTaskActivityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        
        GetProjectTask(request.TaskId, request.User, AccessType.Read);

        List<ProjectTaskActivity> projectTaskActivities = _projectTaskActivityRepository.GetByRequest(request);
        // Keyed by activity Id, so the attachment and mention groups below can be matched back by
        // their EntityId.
        Dictionary<long, ProjectTaskActivityModel> projectTaskActivitiesModel = projectTaskActivities
            .Select(Map)
            .ToDictionary(x => x.Id);

        // Attachments are fetched only for activities flagged HasAttachments; the other models
        // keep whatever Map set.
        List<long> withAttachmentActivityIds = projectTaskActivities
            .Where(x => x.HasAttachments)
            .Select(x => x.Id)
            .ToList();
        
        if (withAttachmentActivityIds.FastAny())
        {
            List<IGrouping<long, ProjectAttachment>> gr = _projectAttachmentRepository.GetByEntity(withAttachmentActivityIds, EntityTypes.ProjectTaskActivity)
                .GroupBy(x => x.EntityId)
                .ToList();

            foreach (var g in gr)
            {
                if (projectTaskActivitiesModel.TryGetValue(g.Key, out var activity))
                {
                    activity.Attachments = g.Select(x => x).ToList();
                }
            }
        }

        // Mentions are fetched for every loaded activity, with no flag to narrow the lookup;
        // groups whose EntityId matches no loaded activity are ignored.
        if (projectTaskActivitiesModel.FastAny())
        {
            List<IGrouping<long, ProjectTaskMention>> gr = _projectTaskActivityRepository
                .GetMentions(projectTaskActivitiesModel.Keys.ToList())
                .GroupBy(x => x.EntityId)
                .ToList();

            foreach (var g in gr)
            {
                if (projectTaskActivitiesModel.TryGetValue(g.Key, out var activity))
                {
                    activity.Mentions = g.Select(x => x).ToList();
                }
            }
        }
        
        return [.. projectTaskActivitiesModel.Values];
    }
}
