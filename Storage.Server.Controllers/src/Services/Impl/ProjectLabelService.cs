/*
 * Manages project task labels: creating and updating label definitions, setting the labels linked
 * to one task, deleting labels, and reading labels per project or per task. Each public method
 * first checks the caller's rights on the project, then requires the TaskLabels feature to be
 * enabled (unless the request says to ignore settings), and only then works through the
 * repositories. Changes that affect tasks touch those tasks through _projectTaskRepository.Touch,
 * and link and delete changes also store a label-change activity through
 * SaveActivityWithoutNotification. Upsert and link changes also write an audit entry. Every public
 * method logs a failure and rethrows it with throw;, so callers still receive the original
 * ApiException and its status code.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Microsoft.Extensions.Logging;
using Storage.Server.Controllers.Models.ProjectLabels;
using Storage.Server.Controllers.Models.ProjectLabels.Requests;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.McpAudit;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using System.Globalization;
using IProjectSettingsService = Storage.Server.Services.Projects.IProjectSettingsService;

namespace Storage.Server.Controllers.Services.Impl;

/// <summary>
/// Методы для работы с метками задач
/// </summary>
public sealed class ProjectLabelService : IProjectLabelService
{
    /// <summary>
    /// Методы для работы с данными меток задач
    /// </summary>
    private readonly IProjectLabelRepository _projectLabelRepository;

    /// <summary>
    /// Методы для работы с доступом к задачам
    /// </summary>
    private readonly IProjectAccessRightService _projectAccessRightService;

    /// <summary>
    /// Методы для работы с данными привязки меток к задачам
    /// </summary>
    private readonly IProjectTaskLabelLinkRepository _taskLabelLinkRepository;

    /// <summary>
    /// Методы для работы с проектами
    /// </summary>
    private readonly IProjectService _projectService;

    /// <summary>
    /// Методы для работы с данными задач проекта.
    /// </summary>
    private readonly IProjectTaskRepository _projectTaskRepository;

    /// <summary>
    /// Методы для работы с настройками проекта.
    /// </summary>
    private readonly IProjectSettingsService _projectSettingsService;

    /// <summary>
    /// Методы для работы с историей активности задач.
    /// </summary>
    private readonly IProjectTaskActivityRepository _projectTaskActivityRepository;

    /// <summary>
    /// Audit sink written after a label upsert and after a task's label set changes, with a tool
    /// name, an operation name and a readable result string.
    /// </summary>
    private readonly IMcpAuditService _mcpAuditService;

    /// <summary>
    /// Логгер для ProjectLabelService.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Stores every dependency as given, with no null checks, and builds a typed logger from the
    /// factory.
    /// </summary>
    public ProjectLabelService(
        IProjectLabelRepository projectLabelRepository
        , IProjectAccessRightService projectAccessRightService
        , IProjectTaskLabelLinkRepository taskLabelLinkRepository
        , IProjectService projectService
        , IProjectTaskRepository projectTaskRepository
        , IProjectSettingsService projectSettingsService
        , IProjectTaskActivityRepository projectTaskActivityRepository
        , IMcpAuditService mcpAuditService
        , ILoggerFactory logger
        )
    {
        _mcpAuditService = mcpAuditService;
        _projectLabelRepository = projectLabelRepository;
        _projectAccessRightService = projectAccessRightService;
        _taskLabelLinkRepository = taskLabelLinkRepository;
        _projectService = projectService;
        _projectTaskRepository = projectTaskRepository;
        _projectSettingsService = projectSettingsService;
        _projectTaskActivityRepository = projectTaskActivityRepository;
        _logger = logger.CreateLogger<ProjectLabelService>();
    }


    /// <summary>
    /// Метод создания или обновления меток задач
    /// </summary>
    /// <param name="request">Запрос с данными меток</param>
    /// <param name="user">Данные пользователя</param>
    /// <returns>Коллекция меток задач</returns>
    public List<ProjectLabelModel> UpsertLabels(CreateOrUpdateLabelsRequest request, User user)
    {
        // A null request throws here, before the try block, so it is never logged by the catch
        // below, which reads request.ProjectId.
        ArgumentNullException.ThrowIfNull(request);
        ProjectLabelEntity[] entities;
        Project project;
        try
        {
            // A request with no labels is rejected with 400 before any rights or feature check
            // runs.
            if (!request.Labels.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, $"Request body field is empty: {nameof(request.Labels)}");
            }

            // The project returned by the rights check is used from here on, so its Id, not
            // request.ProjectId, goes into the feature check and into every entity.
            project = _projectAccessRightService.CheckDeepRights(user, request.ProjectId, AccessType.Edit);

            if (!_projectSettingsService.IsEnabledFeature(project.Id, ProjectFeatures.TaskLabels))
            {
                throw new ApiException(ApiStatusCode.Conflict, 51003, $"Unable to update labels, feature is swithced off: {ProjectFeatures.TaskLabels}");
            }

            // Each submitted label becomes an entity owned by the current user; entities with Id 0
            // or less are not looked up below, so they are never counted as existing labels.
            entities = request.Labels.Select(x => new ProjectLabelEntity()
            {
                Id = x.Id,
                Order = x.Order,
                Color = x.Color,
                Name = x.Name,
                OwnerId = user.Id,
                ProjectId = project.Id
            }).ToArray();

            var ids = entities.Where(static x => x.Id > 0).Select(static x => x.Id).ToList();
            var existingLabels = ids.Count == 0
                ? new Dictionary<long, ProjectLabelEntity>()
                : _projectLabelRepository.GetByIds(ids).ToDictionary(static x => x.Id);

            // Built before Upsert on purpose, because afterwards the stored values would already
            // equal the new ones. Only existing labels whose Name or Color changed are collected;
            // a change to Order alone touches no tasks. Example: stored label 5 is "Bug"/red and
            // the request sends 5 as "Bug"/blue, so 5 is collected; a request label with Id 0 is
            // not.
            var touchIds = entities
                .Where(x => existingLabels.TryGetValue(x.Id, out var exist)
                    && (exist.Name != x.Name || exist.Color != x.Color))
                .Select(static x => x.Id)
                .ToList();

            // The repository's result, not the request entities, is what the method returns.
            var result = _projectLabelRepository.Upsert(entities);

            // The keys of the returned dictionary are the ids of the tasks linked to the changed
            // labels; those tasks are touched so their change marker reflects the new label name
            // or color.
            if (touchIds.Count > 0)
                _projectTaskRepository.Touch(_taskLabelLinkRepository.GetEntityIdsByLabels(touchIds, EntityTypes.Task).Keys);

            // The audit result lists the names of all submitted labels, including unchanged ones,
            // joined by commas.
            _mcpAuditService.Log(new McpActionLog
            {
                UserId = user.Id,
                ToolName = "project_labels_upsert",
                EntityType = EntityTypes.Project,
                EntityId = project.Id,
                OperationType = "UpsertLabels",
                Result = string.Join(", ", entities.Select(x => x.Name))
            });
            
            return result.Select(static x => new ProjectLabelModel(x)).ToList();

        }
        catch (Exception exception)
        {
            _logger.LogError("Labels upsert failed. ProjectId: {0}, Error:{1}", request.ProjectId, exception.Message.ToString());
            throw;
        }
    }

    /// <summary>
    /// Метод привязки меток к проектной задаче
    /// </summary>
    /// <param name="request">Запрос для связывания меток с задачей</param>   
    /// <param name="user">Данные пользователя</param>
    /// <returns>Коллекция меток</returns>
    public List<ProjectTaskLabelLinkModel> UpdateLinkLabelsOnProjectTask(UpdateLinkLabelsOnProjectTaskRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            var project = _projectAccessRightService.CheckDeepRights(user, request.ProjectId, AccessType.Edit);
            var projectId = project.Id;

            if (!_projectSettingsService.IsEnabledFeature(projectId, ProjectFeatures.TaskLabels))
            {
                throw new ApiException(ApiStatusCode.Conflict, 51003, $"Unable to link labels, feature is switched off: {ProjectFeatures.TaskLabels}");
            }

            // A null LabelIds means clearing every label from the task; duplicate ids are removed
            // first.
            var newLabelIds = request.LabelIds?.Distinct().ToList() ?? new List<long>(0);
            // All labels of the project are loaded once. They serve both to reject ids that do not
            // belong to this project (400 with the missing ids) and later to turn ids into names
            // for the activity record.
            var loadedLabels = _projectLabelRepository.GetByProject(projectId).ToList();
            var loadedLabelIds = loadedLabels.Select(x => x.Id).ToList();
            var notFoundLabelIds = newLabelIds.Except(loadedLabelIds).ToArray();

            if (notFoundLabelIds.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 61002, $"Labels not found: " + string.Join(',', notFoundLabelIds));
            }

            // The task is read with the user's context; a null result becomes 404.
            var task = _projectTaskRepository.GetById(request.TaskId, user);

            if (task == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, 51001, $"Task not found {request.TaskId}");
            }

            var linkedTaskLabels = _taskLabelLinkRepository.GetByEntity(task.Id, EntityTypes.Task);

            // Keyed by label id; if two links point to the same label, the later one overwrites
            // the earlier.
            var linkedTaskLabelDict = new Dictionary<long, ProjectTaskLabelLinkEntity>(linkedTaskLabels.Count);
            foreach (var linkedTaskLabel in linkedTaskLabels)
            {
                linkedTaskLabelDict[linkedTaskLabel.LabelId] = linkedTaskLabel;
            }

            var loadedIdsSet = new HashSet<long>(linkedTaskLabelDict.Keys);
            var newIdsSet = new HashSet<long>(newLabelIds);
            // True whenever the current and requested sets differ, removals included; it alone
            // decides whether the task is touched and the activity and audit entries are written.
            // Save and Delete below still run when it is false, just with empty sequences.
            var add = !loadedIdsSet.SetEquals(newIdsSet);
            // A lazy query, enumerated when Save receives it. Example: linked {1,2} and requested
            // {2,3} give 3 to add and 1 to delete, and the result becomes {2,3}.
            var linksForAdd = newLabelIds.Except(linkedTaskLabelDict.Keys).Select(id => new ProjectTaskLabelLinkEntity()
            {
                Id = 0,
                EntityId = task.Id,
                EntityType = EntityTypes.Task,
                LabelId = id,
            });

            var linksForDelete = linkedTaskLabelDict.ExceptBy(newLabelIds, static x => x.Key)
                                   .ToDictionary(static x => x.Key, static x => x.Value);

            var linksForAddResult = _taskLabelLinkRepository.Save(linksForAdd);
            // Saved links join the dictionary so that the result below is built from current link
            // entities, including their new ids.
            linksForAddResult.ForEach(entity => { linkedTaskLabelDict.TryAdd(entity.LabelId, entity); });
            _taskLabelLinkRepository.Delete(linksForDelete.Values.Select(static x => x.Id));

            // The result is the existing and newly saved links minus the deleted label keys.
            var result = linkedTaskLabelDict.ExceptBy(linksForDelete.Keys, static x => x.Key)
                                            .Select(static x => new ProjectTaskLabelLinkModel(x.Value))
                                            .ToList();

            if (add)
            {
                _projectTaskRepository.Touch(new List<long> { task.Id });

                var labelDict = loadedLabels.ToDictionary(static x => x.Id);
                // Label ids are turned into names from the project's labels; an id with no loaded
                // label falls back to its invariant-culture number, and blank names are dropped.
                // Both lists are sorted so the old and new values compare in a stable order.
                var ids = loadedIdsSet.Select(x => labelDict.TryGetValue(x, out var el) ? el.Name : x.ToString(CultureInfo.InvariantCulture)).Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x).ToList();
                var newIds = newIdsSet.Select(x => labelDict.TryGetValue(x, out var el) ? el.Name : x.ToString(CultureInfo.InvariantCulture)).Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x).ToList();
                // ChangeTags is chosen only when the old list is longer. Example: ["A","B"] to
                // ["A"] gives ChangeTags; ["A"] to ["A","C"] gives AddTags; ["A"] to ["B"] also
                // gives AddTags.
                var type = ids?.Count > newIds?.Count ? ProjectTaskActivityType.ChangeTags : ProjectTaskActivityType.AddTags;
                // A null user is recorded as author -1.
                SaveActivityWithoutNotification(ids, newIds, user?.Id ?? -1, task.Id, project.Id, type);

                _mcpAuditService.Log(new McpActionLog
                {
                    UserId = user?.Id ?? -1,
                    ToolName = "task_labels_changed",
                    EntityType = EntityTypes.Task,
                    EntityId = task.Id,
                    OperationType = "ChangeLabels",
                    Result = $"{string.Join(", ", ids)} -> {string.Join(", ", newIds)}"
                });
            }

            return result;

        }
        catch (Exception exception)
        {
            // Unlike the other handlers, this one passes the exception object to the logger, so
            // the stack trace is kept in the log.
            _logger.LogError(exception, "Labels link to task failed. ProjectId:{0}, TaskId:{1}, LabelIds:{2}, Error:{3}", request.ProjectId, request.TaskId, string.Join(',', request?.LabelIds ?? Array.Empty<long>()), exception.Message);
            throw;
        }

    }

    /// <summary>
    /// Метод удаления меток
    /// </summary>
    /// <param name="request">Запрос с данными удаляемой метки</param>
    /// <param name="user">Данные пользователя</param>
    public void DeleteProjectLabels(DeleteProjectLabelsRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // Uses CheckRights with a false flag here, where the other methods use
            // CheckDeepRights.
            var project = _projectAccessRightService.CheckRights(user, request.ProjectId, AccessType.Edit, false);


            if (!_projectSettingsService.IsEnabledFeature(project.Id, ProjectFeatures.TaskLabels))
            {
                throw new ApiException(ApiStatusCode.Conflict, 51003, $"Unable to delete labels, feature is switched off: {ProjectFeatures.TaskLabels}");
            }

            // Only requested labels that belong to this project are fetched; the request fails
            // with 400 only when none match, and ids that do not match are skipped.
            var entitytList = _projectLabelRepository.GetByProject(project.Id, request.LabelIds);

            if (!entitytList.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51001, $"Labels not found: " + string.Join(',', request.LabelIds));
            }

            // Loaded before anything is deleted so that the names of the removed labels are still
            // available for the activity records.
            var allLastedLabels = _projectLabelRepository.GetByProject(project.Id).ToList();

            // Read before the loop deletes the links it depends on. Each entry maps a task id to
            // label ids, and both are used below.
            var entityIds = _taskLabelLinkRepository.GetEntityIdsByLabels(request.LabelIds.ToList(), EntityTypes.Task);

            foreach (var entity in entitytList)
            {
                // The label's links are removed before the label itself.
                _taskLabelLinkRepository.DeleteByLabelId(entity.Id);
                _projectLabelRepository.Delete(entity.Id);
            }

            // All affected tasks are touched in one call after the deletions.
            _projectTaskRepository.Touch(entityIds.Keys);

            // One activity per affected task. Example: entry task 7 holds labels {1,4} and the
            // request deletes {4}; the old list is the names of 1 and 4, the new list is the name
            // of 1, and the type is ChangeTags.
            foreach (var item in entityIds)
            {
                var ids = allLastedLabels.Where(x => item.Value.Contains(x.Id)).ToList();
                var newIds = ids.Where(x => !request.LabelIds.Contains(x.Id)).Select(x => x.Name).ToList();
                // Reads user.Id directly, so a null user fails here, while the link method falls
                // back to -1.
                SaveActivityWithoutNotification(ids.Select(x => x.Name).ToList(), newIds, user.Id, item.Key, project.Id, ProjectTaskActivityType.ChangeTags);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError("Failed to delete project labels. ProjectId:{0}, LabelIds:{1}, Error:{2}", request.ProjectId, string.Join(',', request?.LabelIds ?? Array.Empty<long>()), exception.Message);
            throw;
        }
    }

    /// <summary>
    /// Получение меток ранее созданные в проекте
    /// </summary>
    /// <param name="request">Запрос с коллекцией идентификаторов проектов</param>
    /// <param name="user">Данные пользователя</param>
    /// <returns>Коллекция меток для проектов</returns>
    public List<ProjectLabelModel> GetLabelsByProjectIds(GetLabelsByProjectIdsRequest request, User user)
    {
        // A null request is tolerated: the loop sees an empty id list and an empty result is
        // returned.
        try
        {
            var result = new List<ProjectLabelModel>();

            var projectIds = new List<long>();
            foreach (var id in request?.ProjectIds ?? Array.Empty<long>())
            {
                var rootProject = _projectAccessRightService.CheckDeepRights(user, id, AccessType.View);

                // IgnoreSettings skips the feature check. The project returned by the rights check
                // is collected only once, even when several requested ids resolve to the same
                // project.
                if (rootProject != null && (request.IgnoreSettings || _projectSettingsService.IsEnabledFeature(rootProject.Id, ProjectFeatures.TaskLabels)))
                {
                    if (!projectIds.Contains(rootProject.Id))
                    {
                        projectIds.Add(rootProject.Id);
                    }
                }
            }

            if (projectIds.FastAny())
            {
                // All allowed projects are read in a single repository call.
                result = _projectLabelRepository.GetByProject(projectIds).Select(x => new ProjectLabelModel(x)).ToList();
            }

            return result;
        }
        catch (Exception exception)
        {
            _logger.LogError("Failed to get project labels. ProjectIds:{0}, Error:{1}", string.Join(',', request?.ProjectIds ?? Array.Empty<long>()), exception.Message.ToString());
            throw;
        }
    }

    /// <summary>
    ///  Получение меток для задач
    /// </summary>
    /// <param name="request">Запрос с коллекцией идентификаторов задач</param>
    /// <param name="user">Данные пользователя</param>
    /// <returns>Коллекция меток для задач</returns>
    public List<TaskLinkedLabelsModel> GetLabelsByTaskIds(GetLabelsByTaskIdsRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            // An empty task list returns at once, with no rights checks.
            if (!request.TaskIds.FastAny())
            {
                return new List<TaskLinkedLabelsModel>(0);
            }


            var projectIdList = _projectTaskRepository.GetProjectIdsByIds(request.TaskIds);
            // Every requested task gets an entry with an empty list up front, so tasks with no
            // links, or in projects that are not accessible or have the feature off, still appear
            // with empty LabelIds. Duplicate task ids collapse into one entry.
            var nullLabels = new Dictionary<long, TaskLinkedLabelsModel>(request.TaskIds.Count);
            foreach (var id in request.TaskIds)
            {
                nullLabels[id] = new TaskLinkedLabelsModel
                {
                    TaskId = id,
                    LabelIds = new List<long>(0)
                };
            }

            var projectIds = new List<long>(projectIdList.Count);

            foreach (var id in projectIdList)
            {
                // The original project id, not the id of the project returned by the rights check,
                // is added to the filter, which differs from GetLabelsByProjectIds.
                var rootProject = _projectAccessRightService.CheckDeepRights(user, id, AccessType.View);
                if (rootProject != null && _projectSettingsService.IsEnabledFeature(rootProject.Id, ProjectFeatures.TaskLabels))
                {
                    projectIds.Add(id);
                }
            }

            if (projectIds.FastAny())
            {
                // Links are limited to the requested tasks and to the allowed projects.
                var labelDict = _projectLabelRepository.GetLinksByIds(request.TaskIds, EntityTypes.Task, projectIds);

                var t = labelDict.GroupBy(static x => x.EntityId);

                foreach (var item in t)
                {
                    // Grouped links for entity ids outside the request are ignored; a matching
                    // entry's empty list is replaced with its linked label ids.
                    if (nullLabels.TryGetValue(item.Key, out TaskLinkedLabelsModel value))
                    {
                        value.LabelIds = item.Select(static x => x.LabelId).ToList();
                    }
                }
            }

            return nullLabels.Values.ToList();
        }
        catch (Exception exception)
        {
            _logger.LogError("Failed to get Tasks labels. TaskIds:{0}, Error:{1}", string.Join(',', request?.TaskIds ?? new List<long>(0)), exception.Message.ToString());
            throw;
        }
    }

    /// <summary>
    /// Stores one task activity holding a single "Labels" change item with the old and new name
    /// lists. The same items are kept both as the ChangeItems object list and serialized as JSON
    /// under a changeItems property, and the record is written only through the activity
    /// repository.
    /// </summary>
    private void SaveActivityWithoutNotification(List<string> ids, List<string> newIds, long userId, long taskId, long projectId, ProjectTaskActivityType type)
    {
        var changeItems = new List<ChangeItem> { new ChangeItem("Labels") { OldValue = ids, NewValue = newIds } };

        var activity = new ProjectTaskActivity()
        {
            AuthorId = userId,
            TaskId = taskId,
            ProjectId = projectId,
            Type = type,
            Description = $"Task changed {taskId}",
            Json = Newtonsoft.Json.JsonConvert.SerializeObject(new { changeItems }),
            ChangeItems = changeItems
        };
        _projectTaskActivityRepository.Save(activity);
    }
}
