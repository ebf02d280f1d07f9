/*
 * Deletes task comments, tasks and projects, and copies tasks into a sprint, as part of the
 * partial ProjectService. Deletion removes attachments first through DeleteAttachments, which
 * deletes the stored files and attachment rows and queues metrics messages. It then deletes the
 * owning rows and touches the affected parent tasks so their Updated values move. Deleting a live
 * task only changes its state; deleting a task already in SoftDelete, Delete or Inactive purges it
 * with its comments, performers, links and listed subtasks. CopyTasks checks Edit rights and then
 * calls CopyTaskInternal, which clones each task with its data and recurses into children.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Service.Registry;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Consts = Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Services;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects.Entities;
using System.Collections.Concurrent;

namespace Storage.Server.Services.Impl.Projects;

public sealed partial class ProjectService
{
    #region ProjectActivity

    /// <summary>
    /// All rights are checked before anything is deleted, so one activity the user may not delete
    /// fails the whole batch. Requested ids that match no activity are ignored. The returned map
    /// holds each affected task's Updated value, read back after the touch.
    /// </summary>
    public Dictionary<long, DateTime?> DeleteActivity(ICollection<long> ids, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Проверка прав доступа - удалять может автор или модератор
        var taskActivity = _projectTaskActivityRepository.GetByRequest(new ProjectTaskActivityRequest { Ids = ids });
        foreach (var item in taskActivity)
        {
            // The author check runs first, so deep rights are looked up only for other users'
            // activities; a null result means the user has no Delete right on that project.
            if (item.AuthorId != user.Id && CheckDeepRights(user, item.ProjectId, AccessType.Delete) == null)
            {
                throw new ApiException(Consts.ApiStatusCode.StatusNotAcceptable, "You does not have rights to delete");
            }
        }
        var taskActivityIds = taskActivity.Select(x => x.Id).ToList();

        // Удаление вложений
        var attachments = _projectAttachmentRepository.GetByEntity(taskActivityIds, EntityTypes.ProjectTaskActivity);
        // Attachments are looked up by activity id, so they must be removed while the activity ids
        // are still known.
        DeleteAttachments(attachments);

        // Удаление активности
        _projectTaskActivityRepository.Delete(taskActivityIds);

        // Distinct makes each task touched and reported once; for example, activities on tasks 5,
        // 5 and 9 give taskIds [5, 9].
        var taskIds = taskActivity.Select(x => x.TaskId).Distinct().ToList();

        // Обновление updated 
        _projectTaskRepository.Touch(taskIds);
        foreach (var item in taskActivity)
        {
            // One log entry is written per deleted activity, not per task.
            LogMcpTaskAction(user.Id, "task_delete_comment", item.TaskId, "DeleteComment", $"Activity {item.Id}");
        }
        var result = new Dictionary<long, DateTime?>();
        if (taskIds.Count > 0)
        {
            // Tasks are read back after Touch so the Updated values are current; tasks that
            // GetByIds does not return for this user are absent from the result.
            var tasks = _projectTaskRepository.GetByIds(taskIds, user) ?? [];
            foreach (var task in tasks)
            {
                result[task.Id] = task.Updated;
            }
        }

        return result;
    }

    #endregion ProjectActivity

    #region ProjectTask

    /// <summary>
    /// A preloaded task can be passed in, and the id is then ignored; DeleteTasks passes 0 for it.
    /// </summary>
    public void DeleteTask(long id, User user, ProjectTask? task = null)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (task == null)
        {
            task = _projectTaskRepository.GetById(id, user);
        }

        if (task == null)
        {
            throw new ApiException(Consts.ApiStatusCode.StatusBadRequest, "Task not found");
        }

        var isStateChanget = false;
        var isPermanently = false;

        // Live states need Edit and only change state; SoftDelete, Delete and Inactive need Delete
        // and purge the data. Any other state matches no case, so nothing is changed, touched or
        // logged.
        switch (task.State)
        {
            //Удаление задачи
            case ProjectState.Active:
            case ProjectState.Closed:
            case ProjectState.Blocked:
                //Меняем статус на "Удалено", Все остальное остаётся как есть, доступно только чтение
                CheckRights(user, task.ProjectId, AccessType.Edit, false);
                var newState = ProjectState.Delete;
                // Active goes to Delete, while Closed and Blocked go directly to SoftDelete.
                if (task.State == ProjectState.Closed) // если закрыта то удаляем без состояния на удалении 
                {
                    newState = ProjectState.SoftDelete;
                }

                if (task.State == ProjectState.Blocked) // если заблокирована то удаляем без состояния на удалении 
                {
                    newState = ProjectState.SoftDelete;
                }

                _projectTaskRepository.UpdateState(new List<long> { task.Id }, newState, user.Id);


                // рекурсивно изменить статус у Unfinished подзадач
                if (task.HasChildren)
                {
                    // Blocks on the async call. The children found are set to Inactive, which the
                    // permanent branch later includes when it purges them.
                    var unfinishedSubTasks = GetChildrenAsync(new GetProjectTaskRequest { ParentId = task.Id, User = user }).Result;

                    _projectTaskRepository.UpdateState(unfinishedSubTasks.Select(x => x.Id).ToList(), ProjectState.Inactive, user.Id);
                }

                break;

            //Окончательное удаление задачи
            case ProjectState.SoftDelete:
            case ProjectState.Delete:
            case ProjectState.Inactive:

                // DeleteTaskLocal checks the Delete right again by default.
                CheckRights(user, task.ProjectId, AccessType.Delete, false);

                DeleteTaskLocal(user, task);
                if (task.HasChildren)
                {
                    // Only children in the listed states are purged; children already in
                    // SoftDelete or Delete are not picked up here.
                    var unfinishedSubTasks = GetChildrenAsync(new GetProjectTaskRequest { ParentId = task.Id, User = user, States = [ProjectState.Active, ProjectState.Closed, ProjectState.Blocked, ProjectState.Inactive] }).Result;
                    foreach (var subTask in unfinishedSubTasks)
                    {
                        DeleteTaskLocal(user, subTask);
                    }
                }

                break;
        }


        // UpdateState works on ids and is not shown changing this object, so both flags reflect
        // the state the task had before deletion.
        isStateChanget = task.State is ProjectState.Active or ProjectState.Closed or ProjectState.Blocked;
        isPermanently = task.State is ProjectState.SoftDelete or ProjectState.Delete or ProjectState.Inactive;

        // The parent is touched so its Updated value reflects the change to its child.
        if (task.ParentId != null && (isPermanently || isStateChanget))
        {
            _projectTaskRepository.Touch(new List<long> { task.ParentId.Value });
        }

        if (isPermanently || isStateChanget)
        {
            LogMcpTaskAction(user.Id, "task_delete", task.Id, isPermanently ? "DeletePermanently" : "Delete", task.Key);
        }
    }

    /// <summary>
    /// A task whose parent is also in the batch is skipped so it is not deleted on its own next to
    /// its parent. For example, ids [10, 11] with 11 under 10 call DeleteTask only for 10. Only
    /// tasks GetByIds returns for this user are processed.
    /// </summary>
    public void DeleteTasks(ICollection<long> ids, User user)
    {
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(user);

        var result = _projectTaskRepository.GetByIds(ids, user);
        foreach (var item in result)
        {
            if (item.ParentId.HasValue && ids.Contains(item.ParentId.Value))
            {
                continue;
            }
            DeleteTask(0, user, item);
        }
    }

    /// <summary>
    /// Purges one task: attachments of the task and its comments, the comments, the task row, its
    /// performers and its links. It then recounts the parent's children. Throws NotFound on null.
    /// </summary>
    private void DeleteTaskLocal(User user, ProjectTask? task, bool checkRights = true)
    {
        if (task == null)
        {
            throw new ApiException(Consts.ApiStatusCode.StatusNotFound, "Task not found");
        }

        var id = task.Id;
        if (checkRights)
        {
            CheckRights(user, task.ProjectId, AccessType.Delete);
        }

        var ids = new List<long> { id };

        //Удаляем вложения , комментарии
        var attachments = _projectAttachmentRepository.GetByEntity(ids, EntityTypes.ProjectTask);
        var taskActivity = _projectTaskActivityRepository.GetByRequest(new ProjectTaskActivityRequest { TaskId = id });

        // Comment attachments are merged into the task list so one DeleteAttachments call handles
        // both; the activity ids must be read before the comments are deleted.
        attachments.AddRange(_projectAttachmentRepository.GetByEntity(taskActivity.Select(x => x.Id).ToList(), EntityTypes.ProjectTaskActivity));
        DeleteAttachments(attachments);

        //Удаляем коменты
        _projectTaskActivityRepository.Delete(taskActivity.Select(x => x.Id).ToList());

        //Удаляем саму задачу
        _projectTaskRepository.Delete(ids);

        _projectTaskRepository.DeletePerformer(id);

        // Удаляем линки
        _projectTaskRepository.DeleteLinkByTaskIds(ids);

        if (task.ParentId != null)
        {
            // Runs after the task row is gone so the parent's HasChildren recount no longer sees
            // it.
            _projectTaskRepository.UpdateHasChildren([task.ParentId.Value]);
        }
    }

    /// <summary>
    /// An empty or null-free but empty collection returns early without calling the file service.
    /// </summary>
    private void DeleteAttachments(ICollection<ProjectAttachment> attachments)
    {
        if (!attachments.FastAny())
        {
            return;
        }

        // Each attachment gives its FileId plus an optional PreviewFileId; two attachments, one
        // with a preview, give three file ids.
        var fileIds = new List<long>();
        foreach (var attachment in attachments)
        {
            fileIds.Add(attachment.FileId);
            if (attachment.PreviewFileId.HasValue)
            {
                fileIds.Add(attachment.PreviewFileId.Value);
            }
        }

        // Files are deleted in one batch, and attachment rows then one at a time.
        _fileService.Delete(fileIds);

        foreach (var attachment in attachments)
        {
            _projectAttachmentRepository.Delete(attachment.Id);
        }

        // One metrics recalculation message is published per distinct attachment owner.
        foreach (var userId in attachments.Select(x => x.OwnerId).Distinct().ToList())
        {
            _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = userId });
        }
    }

    #endregion ProjectTask

    #region ProjectProject

    /// <summary>
    /// Edit is always required, and Delete is required as well only for a root project with no
    /// ParentId.
    /// </summary>
    public void DeleteProject(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var project = CheckRights(user, id, AccessType.Edit, true);
        if (project.ParentId == null)
        {
            CheckRights(user, id, AccessType.Delete);
        }

        // The project id is added after Distinct; this list is used only to remove the projects
        // from favorites before DeleteProjectLocal runs.
        var ids = GetRecursiveChildren(new List<long> { id }).Select(x => x.Id).Distinct().ToList();
        ids.Add(id);

        _userFavoritesCleanupHelper.RemoveProjectsFromFavorites(ids);

        DeleteProjectLocal(id, user, project);
        ClearCache(user);
    }

    #endregion ProjectProject

    #region CopyTask

    /// <summary>
    /// The target sprint must exist, and ToProjectId is overwritten with that sprint's project
    /// whatever the caller sent.
    /// </summary>
    public void CopyTasks(CopyTaskRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var user = request.User;
        var toSprint = _projectSprintRepository.GetById(request.ToSprintId) ?? throw new ApiException(Consts.ApiStatusCode.StatusNotFound, $"Sprint not found {request.ToSprintId}");
        var toProject = CheckRights(user, toSprint.ProjectId, AccessType.Edit);
        request.ToProjectId = toProject.Id;

        //Получение связанных задач
        var copyTasks = _projectTaskRepository.GetByIds(request.Ids, null); //передаем null для отключения фильтра удаленных и архивных задач.

        // Проверка прав доступа
        var projectIds = copyTasks.Select(x => x.ProjectId).Distinct().ToList();
        // HasRights returns the projects where the user has the right, so a count mismatch means
        // some source project lacks Edit. With no tasks found the list is empty and the check
        // passes.
        var hasRights = _projectAccessRightService.HasRights(user, projectIds, AccessType.Edit, false);
        if (hasRights.Count != projectIds.Count)
        {
            throw new ApiException(Consts.ApiStatusCode.StatusNotAcceptable, "User does not have access rights to projects");
        }

        foreach (var item in copyTasks)
        {
            if (item.ParentId != null)
            {
                // The parent is read with the user's filter, so a parent the user cannot see gives
                // a null sprint id and the copy becomes a root task.
                var parentSprintId = _projectTaskRepository.GetById(item.ParentId.Value, user)?.SprintId;
                if (parentSprintId != request.ToSprintId)
                {
                    item.ParentId = null; //если родительсикая задача указывать на другой спринт, то делаем ее корневой
                }
            }
            // Performers are loaded onto the object because CopyTaskInternal saves them for the
            // new task.
            item.Performers = _projectTaskRepository.GetPerformersByTaskId(item.Id);

            // The source id is kept because CopyTaskInternal rewrites item.Id, so the log can show
            // both ids.
            var taskId = item.Id;
            //Копирование задачи
            CopyTaskInternal(request, item, toProject);

            LogMcpTaskAction(user.Id, "task_copy", taskId, "Copy", $"Copied to sprint {request.ToSprintId} as task {item.Id}");
        }
    }

    /// <summary>
    /// Mutates the given task object into the copy and then works with projectTask.Id as the new
    /// task's id. It recurses with isRoot false for children, so the request Title applies only to
    /// top-level copies.
    /// </summary>
    private void CopyTaskInternal(CopyTaskRequest request, ProjectTask projectTask, Project project, bool isRoot = true)
    {
        if (projectTask == null)
        {
            throw new ApiException(Consts.ApiStatusCode.StatusNotFound, $"Project task not found projectId:{project.Id}");
        }

        var ids = new Dictionary<long, long>();

        var user = request.User;
        var oldTaskId = projectTask.Id;
        // Snapshot of the source Key, Title and Description, taken before the key and title are
        // overwritten; it goes into the TaskCloned activity.
        var json = JsonConvert.SerializeObject(new { projectTask.Key, projectTask.Title, projectTask.Description });

        // A zero id makes Save insert a new task row.
        projectTask.Id = 0;

        // Different root projects mean a cross-root copy; the source ProjectId is read here before
        // it is replaced with the target project.
        var toRootProjectId = CheckDeepRights(user, request.ToProjectId, AccessType.Edit)?.Id;
        var fromRootProjectId = CheckDeepRights(user, projectTask.ProjectId, AccessType.Edit)?.Id;

        // Указывает на разные RootId (значит, это кросс-проект копирование)
        if (toRootProjectId != fromRootProjectId)
        {
            // Обработка TypeId
            var sourceTaskType = _projectTaskRepository
                .GetTypesByIds(new ProjectIdsRequest { Ids = [projectTask.TypeId] })
                .FirstOrDefault();

            // Types are matched by trimmed, case-insensitive name, so " Bug " matches "bug".
            // Otherwise the target type built from the default Task pattern is used, and failing
            // that the source TypeId is kept.
            var targetTaskTypes = _projectTaskRepository.GetTypes(toRootProjectId!.Value);

            // Сначала ищем матч по имени
            var matchedType = targetTaskTypes.FirstOrDefault(x =>
                string.Equals(sourceTaskType?.Name?.Trim(), x.Name?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (matchedType != null)
            {
                projectTask.TypeId = matchedType.Id;
            }
            else
            {
                // Имя не совпало — падаем к дефолту (Task)
                var defTaskTypeByDefTypeName = GetDefaultTypes(user)
                    .FirstOrDefault(x => x.Type == EProjectTaskType.Task);

                var defTaskType = targetTaskTypes.FirstOrDefault(x =>
                    x.PatternId == defTaskTypeByDefTypeName?.Id);

                // Если даже дефолта нет в целевом проекте, оставляем оригинальный ID
                projectTask.TypeId = defTaskType?.Id ?? projectTask.TypeId;
            }
        }

        projectTask.SprintId = request.ToSprintId;
        projectTask.ProjectId = request.ToProjectId;
        projectTask.AuthorId = user.Id;
        projectTask.RootProjectId = toRootProjectId;

        // A non-blank title from the request replaces the source title only on the top-level copy.
        if (isRoot && !string.IsNullOrWhiteSpace(request.Title))
        {
            projectTask.Title = request.Title;
        }

        // An explicit status is validated against the target sprint; otherwise the source status
        // is kept if it fits that sprint, else the sprint's default status is used.
        if (request.Status.HasValue)
        {
            CheckStatusInContext(request.Status, request.ToSprintId);
            projectTask.Status = request.Status;
        }
        else
        if (!CheckStatusContext(projectTask.Status, request.ToSprintId))
        {
            projectTask.Status = GetDefaultStatus(request.ToSprintId);
        }

        // A new key is generated from the target project.
        projectTask.Key = GetProjectTaskKey(projectTask.ProjectId);

        var result = _projectTaskRepository.Save(projectTask);


        foreach (var p in projectTask.Performers ?? [])
        {
            // Performers are saved against the ids returned by Save.
            _projectTaskRepository.SavePerformersByIds(result.Id, result.ProjectId, p.UserId, result.RootProjectId);
        }

        ids[projectTask.Id] = projectTask.Id;

        //Создаем активность об клонировании задачи
        var linkactivity = new ProjectTaskActivity
        {
            AuthorId = user.Id, // кто выполнил клонирование
            TaskId = projectTask.Id,
            ProjectId = projectTask.ProjectId,
            Type = ProjectTaskActivityType.TaskCloned,
            Description = $"This task clones {oldTaskId}",
            Json = json
        };
        // Writes an AddTask activity for the copy and then the TaskCloned activity built above.
        SaveTaskClonedActivity(user, projectTask, linkactivity);

        //Копирование вложений
        if (projectTask.HasAttachments)
        {
            // Attachments are read from the source task and saved as new files owned by the
            // copying user.
            var attachments = _projectAttachmentRepository.GetByEntity([oldTaskId], EntityTypes.ProjectTask);
            SaveAttachments(request, attachments, user.Id, projectTask.Id);
        }

        //Атрибуты
        if (projectTask.HasAttributes)
        {
            var values = _projectTaskAttributeRepository.GetByTaskId(oldTaskId);
            foreach (var item in values)
            {
                // A zero id makes Save insert the copy's value (with the source's id it rewrote the source's value).
                item.Id = 0;
                item.TaskId = projectTask.Id;
                _projectTaskAttributeRepository.Save(item);
            }
        }

        //Метки
        var labels = _projectTaskLabelLinkRepository.GetByEntity(oldTaskId, EntityTypes.ProjectTask);
        if (labels.FastAny())
        {
            // Label links are rebound to the new task id before saving.
            labels.ForEach(x => x.EntityId = projectTask.Id);
            _projectTaskLabelLinkRepository.Save(labels);
        }

        //Обработка дочерних задач
        if (projectTask.HasChildren)
        {
            // Children are fetched by the source id, given the new parent and copied recursively;
            // each keeps its own status check but not the title override.
            var childrenTask = GetChildrenAsync(new GetProjectTaskRequest { ParentId = oldTaskId, User = user }).Result;

            foreach (var childTask in childrenTask)
            {
                var oldId = childTask.Id;
                childTask.ParentId = projectTask.Id;
                CopyTaskInternal(request, childTask, project, false);

                ids[oldId] = childTask.Id;
            }
        }

        //Обработка зависимостей
        if (projectTask.HasLinks)
        {
            // Only the end equal to the source id is redirected, so a link from 7 to 12 copied as
            // task 30 becomes 30 to 12. A zeroed id saves it as a new link.
            var linkedTasks = _projectTaskRepository.GetLinks(new List<long> { oldTaskId });
            foreach (var task in linkedTasks)
            {
                task.Id = 0;
                if (task.FromId == oldTaskId)
                {
                    task.FromId = result.Id;
                }
                if (task.ToId == oldTaskId)
                {
                    task.ToId = result.Id;
                }

                _projectTaskRepository.SaveLink(task);
            }
        }

        //Копирование активности, без системных
        var activities = _projectTaskActivityRepository.GetByRequest(new ProjectTaskActivityRequest { TaskId = oldTaskId, Types = [.. new List<int>() { (int)ProjectTaskActivityType.Comment, (int)ProjectTaskActivityType.Resolve }], SortOrder = SortMode.Evbera });

        // Only Comment and Resolve activities are copied; their ParentId is cleared, so reply
        // threading is not kept.
        if (activities.FastAny())
        {
            foreach (var act in activities)
            {
                var oldActId = act.Id;
                //Копируем комменты
                act.ProjectId = projectTask.ProjectId;
                act.Id = 0;
                act.TaskId = projectTask.Id;
                act.ParentId = null;
                _projectTaskActivityRepository.Save(act);

                //Копируем из таблицы упоминаний.
                var mentions = _projectTaskActivityRepository.GetMentions([oldActId]);
                // Mentions are rebound to the copied comment, and their owner becomes the copy's
                // author.
                if (mentions.FastAny())
                {
                    foreach (var mention in mentions)
                    {
                        mention.Id = default;
                        mention.EntityId = act.Id;
                        mention.TaskId = projectTask.Id;
                        mention.ProjectId = projectTask.ProjectId;
                        mention.OwnerId = projectTask.AuthorId;
                        _projectTaskActivityRepository.Save(mention);
                    }
                }

                //Копируем файлы
                if (act.HasAttachments)
                {
                    // Comment files are duplicated and owned by the copy's author, who is the
                    // copying user.
                    var attachments = _projectAttachmentRepository.GetByEntity([oldActId], EntityTypes.ProjectTaskActivity);
                    SaveAttachments(request, attachments, projectTask.AuthorId, act.Id);
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when the user or task is null. The last argument to SaveTaskActivity is true
    /// only for tasks with no parent.
    /// </summary>
    private void SaveTaskClonedActivity(User? user, ProjectTask projectTask, ProjectTaskActivity activity)
    {
        if (user == null || projectTask == null)
        {
            return;
        }

        var newProjectActivity = new ProjectTaskActivity
        {
            AuthorId = user.Id,// кто выполнил клонирование
            TaskId = projectTask.Id,
            ProjectId = projectTask.ProjectId,
            Type = ProjectTaskActivityType.AddTask,
            Description = $"Task Added {projectTask.Id}",
            Json = JsonConvert.SerializeObject(new { projectTask }) // object to json-string
        };
        SaveTaskActivity(newProjectActivity, projectTask, user, null, !projectTask.ParentId.HasValue);

        _projectTaskActivityRepository.Save(activity);
    }

    /// <summary>
    /// Each attachment gets a new file copy with the given owner, its hash cleared and a zero id,
    /// and is saved against the new entity. One metrics message is sent per call if anything was
    /// saved; an empty list does nothing.
    /// </summary>
    private void SaveAttachments(CopyTaskRequest request, List<ProjectAttachment> attachments, long ownerId, long entityId)
    {
        var hasAttachment = false;
        foreach (var item in attachments)
        {
            item.EntityId = entityId;
            item.Hash = null;
            item.Id = 0;
            item.ProjectId = request.ToProjectId;
            // Item1 is the file stream and Item2 the file record, whose id is zeroed so Save
            // creates a new file.
            var file = _fileService.Get(item.FileId);
            file.Item2.Id = 0;
            file.Item2.OwnerId = ownerId;

            var fileResult = _fileService.Save(new SaveFileServiceRequest
            {
                SkipSaveLocalStorage = true,
                Item = file.Item2,
                Stream = file.Item1
            });
            item.FileId = fileResult.Id;
            item.OwnerId = ownerId;
            _projectAttachmentRepository.Save(item);
            hasAttachment = true;
        }
        if (hasAttachment)
        {
            _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = ownerId });
        }
    }

    #endregion CopyTask
}
