/*
 * Creates and updates project tasks, and also serves task counters, subtask link activities and
 * task attribute values. Save checks rights first and then branches. A new task gets a key, order,
 * status and type. An existing task is compared against its stored state to choose the required
 * access level and to fill in fields the caller did not send, and the differences are recorded as
 * an activity. Both paths then persist through SaveProjectTask, reposition with UpdateOrder,
 * refresh parent HasChildren flags, touch affected parents and log the action. When a task moves
 * to another project, its stored entity is also placed in the shared _projectTaskCache under its
 * old key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects;

public partial class ProjectService
{
    #region Counters

    /// <summary>
    /// With no ProjectIds, the request is filled with the distinct ids of projects available to the
    /// user. With ProjectIds, each id is rights-checked and the list is widened to the ids plus all
    /// their recursive children. In both cases request.ProjectIds is overwritten before the
    /// repository query, so callers see the mutated request.
    /// </summary>
    public List<ProjectCounters> GetCounters(GetProjectTaskRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        if (!request.ProjectIds.FastAny())
        {
            // .Result blocks until the async lookup finishes, and any failure surfaces wrapped in
            // an AggregateException.
            var availableProjects = GetAvailableProjectsAsync(request.User).Result;
            request.ProjectIds = availableProjects.Select(x => x.Id).Distinct().ToList();
        }
        else
        {
            foreach (var projectId in request.ProjectIds)
            {
                // Every requested project is checked before the children query runs, so the first
                // project without rights stops the whole call.
                CheckRights(request.User, projectId);
            }

            // The repository returns only descendants, so the requested ids are appended to count
            // the roots as well.
            var children = _projectRepository.GetRecursiveChildren(request.ProjectIds);
            children.AddRange(request.ProjectIds);
            request.ProjectIds = children;
        }

        return _projectTaskRepository.GetCounters(request);
    }

    /// <summary>
    /// Records only the set difference: removed ids go to OldValue and added ids to NewValue. For
    /// example, old {1,2} and new {2,3} give OldValue [1] and NewValue [3]. A null list counts as
    /// empty, and equal sets add no ChangeItem.
    /// </summary>
    static void AddPerformersChange(List<ChangeItem> changes, ICollection<long> oldPerformers, ICollection<long> newPerformers)
    {
        var oldSet = oldPerformers ?? new List<long>(0);
        var newSet = newPerformers ?? new List<long>(0);
        var removed = oldSet.Except(newSet).ToList();
        var added = newSet.Except(oldSet).ToList();
        if (removed.Count == 0 && added.Count == 0)
        {
            return;
        }

        changes.Add(new ChangeItem("Performers")
        {
            OldValue = removed,
            NewValue = added,
        });
    }

    /// <summary>
    /// A null incoming list means the performers were not sent, so it reports no change. Otherwise
    /// counts are compared first and then membership: incoming [3,1] against old [1,3] gives false,
    /// and incoming [1] against old [1,2] gives true on count alone.
    /// </summary>
    static bool PerformersChanged(List<long> incoming, List<long> old)
    {
        if (incoming == null)
        {
            return false;
        }

        var cur = old ?? new List<long>();
        if (incoming.Count != cur.Count)
        {
            return true;
        }

        var set = new HashSet<long>(cur);
        return !incoming.All(set.Contains);
    }

    /// <summary>
    /// Order-insensitive comparison, done by turning each value into an "AttributeId:Value" string
    /// and sorting ordinally. For example, incoming (5,"a"),(2,"b") and old (2,"b"),(5,"a") both
    /// become ["2:b","5:a"], so the result is false. A null incoming list means not sent.
    /// </summary>
    static bool AttributesChanged(List<ProjectTaskAttributeValue> incoming, List<ProjectTaskAttributeValue> old)
    {
        if (incoming == null)
        {
            return false;
        }

        var current = old ?? new List<ProjectTaskAttributeValue>();
        if (incoming.Count != current.Count)
        {
            return true;
        }

        var left = incoming.Select(x => x.AttributeId + ":" + x.Value).OrderBy(s => s, StringComparer.Ordinal).ToList();
        var right = current.Select(x => x.AttributeId + ":" + x.Value).OrderBy(s => s, StringComparer.Ordinal).ToList();
        return !left.SequenceEqual(right);
    }

    /// <summary>
    /// A status counts as closed only if its status type is CancelledAndClosed or Completed. A null
    /// id or a missing status type gives false.
    /// </summary>
    private bool IsClosedStatusId(long? statusId)
    {
        if (!statusId.HasValue)
        {
            return false;
        }

        var st = _projectRepository.GetStatusTypes(statusId.Value);
        return st != null && (st.Type == ProjectStatusTypes.CancelledAndClosed || st.Type == ProjectStatusTypes.Completed);
    }

    #endregion

    #region Save

    /// <summary>
    /// change collects parent ids whose HasChildren flag must be recomputed, and parents collects
    /// ids passed to Touch. Both are applied only after SaveProjectTask succeeds.
    /// </summary>
    public ProjectTaskModel Save(ProjectTaskModel model, User user)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        ArgumentNullException.ThrowIfNull(model, nameof(model));
        var change = new List<long>(2);
        var parents = new List<long>(2);

        // This first check uses the default access type. The stricter Write or Review checks
        // follow inside each branch, once it is known what the call changes.
        CheckRights(user, model.ProjectId);

        var isNew = model.Id == 0;
        var hasOrder = model.Order != 0;
        var performersChanged = false;
        var movedToProject = false;
        var movedInProject = false;
        CheckProjectTaskParent(model.ParentId, user);

        // Both branches later read SprintId.Value, so a missing sprint is rejected before any of
        // that code runs.
        if (!model.SprintId.HasValue)
        {
            throw new ApiException(ApiStatusCode.NOT_ACCEPTABLE, "Task has to have a SprintId");
        }

        ProjectTask projectTask;
        if (isNew)
        {
            CheckRights(user, model.ProjectId, AccessType.Write);
            CheckSprintRights(model.SprintId.Value, model.ProjectId, user);
            if (model.ParentId.HasValue)
            {
                CheckParentWriteRights(model.ParentId.Value, user);
            }

            // A task created directly in a closed or completed status gets its ClosedDate stamped
            // at creation.
            if (IsClosedStatusId(model.Status))
                model.ClosedDate = DateTime.UtcNow;

            // A fresh key is generated unless KeepKey is true and a non-blank Key was supplied.
            if (model.KeepKey == false || string.IsNullOrWhiteSpace(model.Key))
            {
                model.Key = GetProjectTaskKey(model.ProjectId);
            }

            // A new task without an order goes to position 1, and hasOrder is forced true so
            // UpdateOrder always runs for creations.
            if (!hasOrder)
            {
                model.Order = 1;
            }

            hasOrder = true;

            // A supplied status must be valid for the sprint; otherwise the sprint's default
            // status is used.
            if (model.Status != null)
            {
                CheckStatusInContext(model.Status, model.SprintId);
            }
            else
            {
                var status = GetDefaultStatus(model.SprintId.Value);

                model.Status = status;
            }

            if (model.TypeId > 0)
            {
                // The lookup is made with IsDeleted = true, and the result is then checked for
                // IsDeleted. A type id that matches nothing is a NOT_FOUND error.
                var type = _projectTaskRepository.GetTypesByIds(new ProjectIdsRequest
                {
                    Ids = new List<long>()
                        { model.TypeId },
                    IsDeleted = true
                })
                ?.FirstOrDefault();

                if (type == null)
                {
                    throw new ApiException(ApiStatusCode.NOT_FOUND, $"TaskType not found {model.TypeId}");
                }

                // A deleted type is replaced by the project's type whose PatternId points at the
                // first Root type, or by a Root type of the same project, falling back to the
                // first Root type. If none exists, the deleted TypeId is kept. A null ProjectId is
                // queried as 0.
                if (type.IsDeleted)
                {
                    var types = _projectTaskRepository.GetTypes(type.ProjectId ?? 0);
                    var defType = types.FirstOrDefault(x => x.Type == EProjectTaskType.Root);
                    defType = types.FirstOrDefault(x => (x.PatternId == defType?.Id || x.Type == EProjectTaskType.Root) && x.ProjectId == type.ProjectId) ?? defType;

                    if (defType == null)
                    {
                        defType = types.FirstOrDefault(x => x.Type == EProjectTaskType.Root);
                    }

                    if (defType != null)
                    {
                        model.TypeId = defType.Id;
                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation("Set default TaskTypeId : {DefTypeId}", defType.Id);
                    }
                }
            }
        }
        else
        {
            // The stored task is loaded without a rights check because the required access level
            // is only known after comparing fields below.
            projectTask = GetTaskWithoutCheckRights(model.Id, user);
            movedToProject = projectTask.ProjectId != model.ProjectId;
            // Changing the project or the sprint counts as a move; this later selects the default
            // status, the SaveProjectTask flag and the "task_move" log action.
            movedInProject = movedToProject || projectTask.SprintId != model.SprintId;

            // The task is repositioned when its order, parent, sprint or project changes.
            hasOrder = model.Order != projectTask.Order ||
                       movedInProject ||
                       (model.ParentId != projectTask.ParentId);
            // A task that already has children may never be given a parent, even if ParentId
            // equals its current parent.
            if (model.ParentId.HasValue && projectTask.HasChildren)
            {
                throw new ApiException(ApiStatusCode.NOT_ACCEPTABLE, $"The task {model.Id} has already got children");
            }

            var old = projectTask.MapProjectTaskModel();

            var statusChanges = model.Status != old.Status;

            // Returns true if anything other than status differs from the stored task. A null
            // Title, IsDescriptionNotSet, a TypeId of 0 and a null Performers or Attributes list
            // are treated as not sent rather than cleared.
            bool IsUpdate()
            {
                if (movedToProject)
                {
                    return true;
                }

                if (model.Title != null && model.Title != old.Title)
                {
                    return true;
                }

                if (!model.IsDescriptionNotSet && model.Description != old.Description)
                {
                    return true;
                }

                if (model.TypeId > 0 && model.TypeId != old.TypeId)
                {
                    return true;
                }

                if (model.ParentId != old.ParentId)
                {
                    return true;
                }

                if (model.Priority != old.Priority)
                {
                    return true;
                }

                if (model.SprintId != old.SprintId)
                {
                    return true;
                }

                if (model.StartDate != old.StartDate)
                {
                    return true;
                }

                if (model.EndDate != old.EndDate)
                {
                    return true;
                }

                if (model.DueDate != old.DueDate)
                {
                    return true;
                }

                if (model.Estimated != old.Estimated)
                {
                    return true;
                }

                if (model.TimeLeft != old.TimeLeft)
                {
                    return true;
                }

                if (model.TimeSpent != old.TimeSpent)
                {
                    return true;
                }

                if (model.PerformerId != old.PerformerId)
                {
                    return true;
                }

                if (model.PerformerRoleId != old.PerformerRoleId)
                {
                    return true;
                }

                if (PerformersChanged(model.Performers, old.Performers))
                {
                    return true;
                }

                if (AttributesChanged(model.Attributes, old.Attributes))
                {
                    return true;
                }

                return false;
            }

            // A field change needs Write, a status-only change needs Review, and an identical
            // model needs None. For example, changing only Status from 3 to 4 requires Review on
            // the task's current project.
            var accessType = IsUpdate()
                ? AccessType.Write
                : statusChanges
                    ? AccessType.Review
                    : AccessType.None;

            CheckRights(user, projectTask.ProjectId, accessType);

            if (movedToProject)
            {
                // Moving also needs Write on the target project, in addition to the rights on the
                // source project.
                CheckRights(user, model.ProjectId, AccessType.Write);
            }

            if (model.SprintId != projectTask.SprintId)
            {
                CheckSprintRights(model.SprintId.Value, model.ProjectId, user);
            }

            if (model.ParentId.HasValue && model.ParentId != projectTask.ParentId)
            {
                CheckParentWriteRights(model.ParentId.Value, user);
            }

            // Set ClosedDate when the status becomes closed/cancelled, clear it when reopened; preserve otherwise.
            var oldStatusClosed = IsClosedStatusId(old.Status);
            var newStatusClosed = IsClosedStatusId(model.Status);
            if (!oldStatusClosed && newStatusClosed)
                model.ClosedDate = DateTime.UtcNow;
            else if (oldStatusClosed && !newStatusClosed)
                model.ClosedDate = null;
            else
                model.ClosedDate = old.ClosedDate;

            // HasAttachments always comes from the stored task; the caller's value is ignored.
            model.HasAttachments = old.HasAttachments;

            if (model.IsDescriptionNotSet)
            {
                model.Description = old.Description;
            }

            // An explicitly changed status is validated. An unchanged status is replaced with the
            // default only when the task moved and the status is invalid in the new sprint.
            if (model.Status != null && model.Status != old.Status)
            {
                CheckStatusInContext(model.Status, model.SprintId);
            }
            else if (movedInProject && !CheckStatusContext(model.Status, model.SprintId))
            {
                var status = GetDefaultStatus(model.SprintId.Value);

                model.Status = status;
            }

            // Unlike creation, an update pointing at a deleted type keeps the stored TypeId
            // instead of choosing a default.
            if (model.TypeId > 0)
            {
                var types = _projectTaskRepository.GetTypesByIds(new ProjectIdsRequest
                {
                    Ids = new List<long>()
                        { model.TypeId },
                    IsDeleted = true
                });

                if (types.FastAny() && (types.FirstOrDefault()?.IsDeleted ?? false))
                {
                    model.TypeId = old.TypeId;
                }
            }

            // The stored main performer is removed from co-performers when the new main performer
            // is unset or not in the list. For example, stored PerformerId 7 with Performers [7,9]
            // and model PerformerId 8 leaves Performers as [9]. The model's list is modified in
            // place.
            if (model.Performers.FastAny()
                && projectTask.PerformerId.HasValue
                && model.Performers.Contains(projectTask.PerformerId.Value)
                && (!model.PerformerId.HasValue || !model.Performers.Contains(model.PerformerId.Value)))
            {
                model.Performers.Remove(projectTask.PerformerId.Value);
            }

            // The existing key is reused within the same project or when KeepKey is set; a
            // cross-project move without KeepKey gets a new key further down.
            if (projectTask.ProjectId == model.ProjectId || model.KeepKey)
            {
                model.Key = projectTask.Key;
            }

            var listChanges = GetListChanges(model, old);
            model.Activities = new List<ProjectTaskActivity>();
            old.Activities = new List<ProjectTaskActivity>();

            // The activity type is ChangeStatus only when status is the sole change. Any
            // Performers or PerformerId change overrides it with AssignTask and raises
            // performersChanged, which reaches SaveProjectTask.
            var activityType = ProjectTaskActivityType.ChangeTask;
            if (listChanges.Count == 1 && listChanges.Any(x =>
                    x.FieldName.Equals(nameof(ProjectTask.Status), StringComparison.OrdinalIgnoreCase)))
            {
                activityType = ProjectTaskActivityType.ChangeStatus;
            }

            if (listChanges.Any(x =>
                    x.FieldName.Equals(nameof(ProjectTask.Performers), StringComparison.Ordinal) ||
                    x.FieldName.Equals(nameof(ProjectTask.PerformerId), StringComparison.Ordinal)))
            {
                activityType = ProjectTaskActivityType.AssignTask;
                performersChanged = true;
            }

            if (listChanges.Any(x => x.FieldName.Equals(nameof(ProjectTask.ParentId), StringComparison.Ordinal)))
            {
                // A ParentId change additionally writes unlink and link activities against the old
                // and new parent tasks.
                HandleSubtaskActivity(model, user, listChanges);
            }

            if (projectTask.ProjectId != model.ProjectId)
            {
                // The pre-move entity is stored under its old key before a new key may be
                // generated.
                _projectTaskCache[projectTask.Key] = projectTask;
                if (!model.KeepKey)
                {
                    model.Key = GetProjectTaskKey(model.ProjectId);
                }

                if (model.Order == 0)
                    model.Order = 1;
            }

            if (string.IsNullOrEmpty(model.Key))
            {
                model.Key = projectTask.Key;
            }

            // No ChangeTask activity is written when GetListChanges finds no differences.
            if (listChanges.FastAny())
            {
                var activity = new ProjectTaskActivity
                {
                    AuthorId = user.Id,
                    TaskId = model.Id,
                    ProjectId = model.ProjectId,
                    Type = activityType,
                    Description = $"Task changed {model.Id}",
                    Json = JsonConvert.SerializeObject(new { Changes = listChanges }),
                    ChangeItems = listChanges,
                };

                SaveTaskActivity(activity, model.MapProjectTaskModel(), user, projectTask, true);
            }

            // A parent being left goes into both lists, so its HasChildren is recomputed and it is
            // touched. A new parent is touched here and added to change after the save.
            if (projectTask.ParentId != model.ParentId)
            {
                if (projectTask.ParentId != null)
                {
                    change.Add(projectTask.ParentId.Value);
                    parents.Add(projectTask.ParentId.Value);
                }
            }

            if (model.ParentId != null)
            {
                if (projectTask.ParentId != model.ParentId)
                {
                    parents.Add(model.ParentId.Value);
                }
            }
        }

        // An update that sends no status and does not move keeps a null status and fails here,
        // after rights checks but before anything is saved.
        if (model.Status == null)
        {
            throw new ApiException(ApiStatusCode.BAD_REQUEST, $"Status can not be null or empty {model.Key}");
        }

        // The second argument is true on creation or a performer change, and the third on creation
        // or a move.
        projectTask = SaveProjectTask(model, performersChanged || isNew, movedInProject || isNew);
        // The saved id is copied back so that a new task's model carries its generated id for
        // ordering, logging and the AddTask activity.
        model.Id = projectTask.Id;

        if (hasOrder)
        {
            // The order update uses the parent as saved, not the model's.
            UpdateOrder(projectTask.Id, model.Order, projectTask.ParentId, user);
        }

        // The current parent always has its HasChildren recomputed; it is touched here only for
        // new tasks, because updates added it above.
        if (model.ParentId != null)
        {
            change.Add(model.ParentId.Value);
            if (isNew)
                parents.Add(model.ParentId.Value);
        }

        if (change.FastAny())
        {
            _projectTaskRepository.UpdateHasChildren(change);
        }

        if (parents.FastAny())
        {
            _projectTaskRepository.Touch(parents);
        }

        // The action is "task_create" for a new task, "task_move" when the project or sprint
        // changed, and "task_update" otherwise.
        string action;
        string desc;
        if (!isNew)
        {
            if (!movedInProject)
            {
                action = "task_update";
                desc = "Update";
            }
            else
            {
                action = "task_move";
                desc = "Move";
            }
        }
        else
        {
            action = "task_create";
            desc = "Create";
        }

        LogMcpTaskAction(user.Id, action, model.Id, desc, model.ToString());

        // The AddTask activity is written after the save so TaskId holds the real id; no previous
        // task state is passed.
        if (isNew)
        {
            var activity = new ProjectTaskActivity
            {
                AuthorId = user.Id,
                TaskId = model.Id,
                ProjectId = model.ProjectId,
                Type = ProjectTaskActivityType.AddTask,
                Description = $"Task Added {model.Id}",
                Json = JsonConvert.SerializeObject(new { Task = model })
            };

            SaveTaskActivity(activity, projectTask, user, null, true);
        }

        return model;
    }

    #endregion

    /// <summary>
    /// Builds a single ChangeItem from the old and new ids and saves it straight through the
    /// activity repository, bypassing SaveTaskActivity.
    /// </summary>
    private void SaveActivityWithoutNotification(long? id, long? newId, long userId, long taskId, long projectId, string itemName,
        ProjectTaskActivityType projectTaskActivityType = ProjectTaskActivityType.ChangeTask)
    {
        var items = new List<ChangeItem>
        {
            new(itemName)
            {
                OldValue = id,
                NewValue = newId,
            }
        };
        var activity = new ProjectTaskActivity
        {
            AuthorId = userId,
            TaskId = taskId,
            ProjectId = projectId,
            Type = projectTaskActivityType,
            Description = $"Task changed {taskId}",
            Json = JsonConvert.SerializeObject(new { Changes = items }),
            ChangeItems = items,
        };
        _projectTaskActivityRepository.Save(activity);
    }

    /// <summary>
    /// Логирует изменения подзадач (разделение на Unlink/Link активности).
    /// </summary>
    private void HandleSubtaskActivity(ProjectTaskModel model, User user, List<ChangeItem> listChanges)
    {
        // The field name is matched case-sensitively, and a missing ParentId change writes
        // nothing.
        var parentIdChange = listChanges.FirstOrDefault(x => x.FieldName == "ParentId");
        if (parentIdChange == null)
        {
            return;
        }

        // Only boxed long values count as a parent, so a null OldValue or NewValue skips that
        // side. For example, moving from parent 10 to 12 writes SubtaskDeleted on task 10 and
        // SubtaskAdd on task 12.
        var hasOldParent = parentIdChange.OldValue is long;
        var hasNewParent = parentIdChange.NewValue is long;

        var activity = new ProjectTaskActivity
        {
            AuthorId = user.Id,
            ProjectId = model.ProjectId,
            ChangeItems = new List<ChangeItem>
            {
                parentIdChange
            },
            Json = JsonConvert.SerializeObject(new { Subtask = model })
        };

        if (hasOldParent)
        {
            // The same activity object is saved twice, so Id is reset before each Save.
            activity.Id = 0;
            activity.Type = ProjectTaskActivityType.SubtaskDeleted;
            activity.TaskId = (long)parentIdChange.OldValue;
            activity.Description = $"Subtask unlinked: {model.Id}";
            _projectTaskActivityRepository.Save(activity);
        }

        if (hasNewParent)
        {
            activity.Id = 0;
            activity.Type = ProjectTaskActivityType.SubtaskAdd;
            activity.TaskId = (long)parentIdChange.NewValue;
            activity.Description = $"Subtask linked: {model.Id}";
            _projectTaskActivityRepository.Save(activity);
        }
    }

    public void DeleteAttributeFromTask(long taskId, long attributeId, User user)
    {
        // The returned task is discarded; the call serves as the Write rights check before
        // deletion.
        GetProjectTask(taskId, user, AccessType.Write);
        _projectTaskAttributeRepository.Delete(taskId, attributeId);
        // The task is touched after the attribute row is removed.
        _projectTaskRepository.Touch(new List<long> { taskId });
        LogMcpTaskAction(user.Id, "task_attribute_remove", taskId, "RemoveAttribute", $"Attribute {attributeId}");
    }

    public ProjectTaskAttributeValue SaveAttributeValue(ProjectTaskAttributeValue value, User user)
    {
        ArgumentNullException.ThrowIfNull(value, nameof(value));

        // Requires Write on the task; its ProjectId is used only in the error message.
        var task = GetProjectTask(value.TaskId, user, AccessType.Write);

        var attribute = _projectTaskAttributeRepository.Get(value.AttributeId).FirstOrDefault();
        if (attribute == null)
        {
            throw new ApiException(ApiStatusCode.NOT_FOUND, $"Attribute {value.AttributeId} not found on project {task.ProjectId}");
        }

        // Name, ValueType and Type are always copied from the attribute definition, overriding
        // whatever the caller sent.
        value.Name = attribute.Name;
        value.ValueType = attribute.ValueType;
        value.Type = attribute.Type;

        var saved = _projectTaskAttributeRepository.Save(value);
        // HasAttribute is set to true after every save.
        _projectTaskRepository.UpdateHasAttribute(value.TaskId, true);
        // Values of Secure attributes are logged as "***" instead of their content.
        var logVal = attribute.ValueType == ProjectAttributeValueType.Secure ? "***" : value.Value;
        LogMcpTaskAction(user.Id, "task_attribute_set", value.TaskId, "SetAttribute", attribute.Name + "=" + logVal);
        return saved;
    }
}
