/*
 * Handles one part of the project service: queuing export and import jobs, reordering and moving
 * sprints and tasks, reading and removing attachments, building task view models and deleting
 * sprints. The long jobs share one pattern. Rights are checked, a UserTask is stored in Created
 * status with the serialized request as Json, and a bus message carrying both is published. The
 * stored task is then returned to the caller at once. Most reads and writes first pass through
 * CheckRights or GetProjectTask for the owning project, and the methods that change sprints or
 * tasks end with ClearCache for the calling user.
 */
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using UpdateOrderRequest = Storage.Server.Dal.Projects.Entities.UpdateOrderRequest;

namespace Storage.Server.Services.Impl.Projects
{
    public sealed partial class ProjectService : IProjectService, IDisposable
    {
        /// <summary>
        /// Queues an export of a single task to PDF. The task is resolved from the request and
        /// checked by EnsureCanExportTask before anything is stored, so a refused request leaves no
        /// UserTask behind.
        /// </summary>
        public UserTask Export(ExportProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            
            var user = request.User;

            EnsureCanExportTask(GetProjectTask(request), user);

            var task = new UserTask
            {
                OwnerId = user.Id,
                Status = UserTaskStatus.Created,
                Type = UserTaskType.TaskExport,
                Json = JsonConvert.SerializeObject(request),
                UserId = user.Id
            };

            // The UserTask is saved before the message is published, so the stored record exists
            // by then, and the returned object is the same one the message carries.
            _taskRepository.Save(task);
            _singleRmqBus.Publish(new ExportProjectTaskToPdfMessage { Request = request, Task = task });
            return task;
        }
        
        /// <summary>
        /// Queues an export of one or more whole projects. The caller needs Full access to every
        /// listed project, and one refused project stops the whole request before anything is
        /// stored.
        /// </summary>
        public UserTask ExportFullProject(GetProjectTaskRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            var user = request.User;
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            if (!request.ProjectIds.FastAny())
                throw new ApiException(ApiStatusCode.BadRequest, "Project is not specified");

            // Distinct means a repeated id costs only one rights check; the serialized request
            // below still keeps the duplicates.
            foreach (var id in request.ProjectIds.Distinct())
            {
                CheckRights(user, id, AccessType.Full);
            }

            var task = new UserTask
            {
                OwnerId = user.Id,
                Status = UserTaskStatus.Created,
                Type = UserTaskType.ProjectExport,
                Json = JsonConvert.SerializeObject(request),
                UserId = user.Id
            };

            _taskRepository.Save(task);
            _singleRmqBus.Publish(new ExportProjectMessage { Request = request, Task = task });
            return task;
        }

        /// <summary>
        /// Queues an import from an uploaded file. Only the caller's rights to that file are
        /// checked here, and the NotAcceptable error comes before any UserTask is created.
        /// </summary>
        public UserTask ImportProject(ImportProjectRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            var user = request.User;

            if (!_fileService.HasRights(request.FileId, user))
                throw new ApiException(ApiStatusCode.NotAcceptable, "No rights to the import file");

            var task = new UserTask
            {
                OwnerId = user.Id,
                Status = UserTaskStatus.Created,
                Type = UserTaskType.ProjectImport,
                Json = JsonConvert.SerializeObject(request),
                UserId = user.Id
            };

            _taskRepository.Save(task);
            _singleRmqBus.Publish(new ImportProjectMessage { Request = request, Task = task });
            return task;
        }

        /// <summary>
        /// Moves a sprint to a new position, and optionally into another project. Both the sprint's
        /// project and the target project need only AccessType.None rights. The order is written
        /// first, then the state, and then default-flagged sprints that changed project get their
        /// statuses rechecked.
        /// </summary>
        public void UpdateSprintOrder(long id, long newOrder, long? newProjectId, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var sprint = _projectSprintRepository.GetById(id);
            if (sprint is null)
                throw new ApiException(ApiStatusCode.NotFound, "Sprint is not found");

            CheckRights(user, sprint.ProjectId, AccessType.None);

            // The rights check runs before this range check, so a user without rights gets the
            // rights error even for a negative order.
            if (newOrder < 0)
                throw new ApiException(ApiStatusCode.NotAcceptable, "Order cannot be < 0");

            var parentId = sprint.ProjectId;
            var isMovedToNewProject = false;

            // A sprint with no stored order is treated as position 0; moving such a sprint to 3
            // sends Order 0 and NewOrder 3.
            var request = new UpdateOrderRequest
            {
                Id = id,
                ParentId = parentId,
                Order = sprint.Order ?? 0,
                NewOrder = newOrder
            };

            // A target equal to the current project is treated as a plain reorder: NewParentId
            // stays unset and no state is chosen.
            if (newProjectId.HasValue && newProjectId.Value != parentId)
            {
                // CheckRights returns the target project, whose State drives the mapping below.
                var newProject = CheckRights(user, newProjectId.Value, AccessType.None);
                request.NewParentId = newProjectId.Value;
                isMovedToNewProject = true;

                // The sprint's new state follows the target project: InProgress or Overdue gives
                // Overdue, Completed or Failed gives Failed, ReadyToDo (Active, a live project)
                // gives ReadyToDo; any other project state leaves State null and the sprint state
                // unchanged.
                if (newProject.State == ProjectState.InProgress
                    || newProject.State == ProjectState.Overdue)
                {
                    request.State = ProjectState.Overdue;
                }
                else if (newProject.State == ProjectState.Completed
                         || newProject.State == ProjectState.Failed)
                {
                    request.State = ProjectState.Failed;
                }
                else if (newProject.State == ProjectState.ReadyToDo)
                {
                    request.State = ProjectState.ReadyToDo;
                }
            }
            
            _projectSprintRepository.UpdateOrder(request);

            // The state write is skipped when no state was chosen or the sprint already has it; a
            // ReadyToDo sprint moved into a ReadyToDo project gets only the order update.
            if (request.State != null && request.State != sprint.State)
                _projectSprintRepository.UpdateState(new List<long> { sprint.Id }, (ProjectState)request.State);

            // Both the old project id and the new one are passed, so the recheck can see where the
            // sprint came from and where it went.
            if (sprint.Flags == ProjectFlags.Default && isMovedToNewProject)
            {
                CheckAndUpdateSprintStatuses(sprint.Id, sprint.Flags, user.Id, parentId, newProjectId);
            }
            
            ClearCache(user);
        }

        /// <summary>
        /// Loads one project through the batch lookup and returns null when the id matches nothing.
        /// </summary>
        private Project GetProject(long projectId)
        {
            var projectIds = new List<long> { projectId };
            var project = _projectRepository.GetByIds(projectIds).FirstOrDefault();
            return project;
        }

        /// <summary>
        /// Moves a task to a new order and optionally under a new parent task, which needs
        /// Delete-level rights on the task. The order is written first, then the state when it
        /// changed, then the parents' HasChildren flags and timestamps.
        /// </summary>
        public void UpdateOrder(long id, long newOrder, long? newParentId, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var task = GetProjectTask(id, user, AccessType.Delete);

            // The requested order is capped at the project's next order: with a next order of 7, a
            // request for 20 becomes 7. No lower bound is applied here.
            var maxOrder = _projectTaskRepository.GetNextOrder(task.ProjectId);
            if (newOrder > maxOrder)
                newOrder = maxOrder;

            // A task outside any sprint raises BadRequest while this request is built, before
            // anything is written.
            var request = new Dal.Projects.Entities.UpdateProjectTaskOrderRequest
            {
                Id = id,
                SprintId = task.SprintId ?? throw new ApiException(ApiStatusCode.BadRequest, $"Can not update order because Sprint Id can not be null for id:{id}"),
                ParentId = task.ParentId,
                NewParentId = newParentId,
                Order = task.Order,
                NewOrder = newOrder
            };

            // parentIds collects the parents whose HasChildren flag is recomputed: the old parent,
            // plus the new one when given. Moving from parent 5 to parent 9 gives [5, 9]; moving
            // from 5 to top level gives [5].
            var parentIds = new List<long>(2);
            if (task.ParentId != null) parentIds.Add((long)task.ParentId);
            
            // oldParentIds holds the parents to touch and stays empty when the parent does not
            // change. Moving from 5 to 9 gives [5, 9]; keeping parent 5 gives an empty list.
            var oldParentIds = new List<long>(2);
            if (task.ParentId != newParentId)
            {
                if (task.ParentId != null) oldParentIds.Add((long)task.ParentId);
                if (newParentId != null) oldParentIds.Add((long)newParentId);
            }

            if (newParentId != null)
            {
                // These checks keep nesting to one level: a task cannot parent itself, and a task
                // that already has children cannot be placed under another task.
                if (newParentId == id) throw new ApiException(ApiStatusCode.BadRequest, "Project can not be parent of itself");
                if(task.HasChildren) throw new ApiException(ApiStatusCode.NotAcceptable, $"The task {task.Id} has already got children");
                CheckProjectTaskParent(newParentId, user);
                CheckParentWriteRights((long)newParentId, user);
                // The new parent is set on the loaded task before the state is derived, so
                // CheckAndSetProjectTaskStateByParent receives the task with its new parent.
                task.ParentId = newParentId;
                
                parentIds.Add((long)newParentId);
            }

            request.State = CheckAndSetProjectTaskStateByParent(task, user);
            
            _projectTaskRepository.UpdateOrder(request);
            
            // As with sprints, the state is written only when one was derived and it differs from
            // the task's current state.
            if (request.State != null && request.State != task.State)
            {
                _projectTaskRepository.UpdateState(new List<long> { request.Id }, (ProjectState)request.State, user.Id);
            }

            _projectTaskRepository.UpdateHasChildren(parentIds);
            _projectTaskRepository.Touch(oldParentIds);
            
            ClearCache(user);
        }

        /// <summary>
        /// Returns the stream and file record of an attachment, or of its preview when asked; read
        /// rights on the attachment's project are enough.
        /// </summary>
        public Tuple<Stream, FileEntity> GetAttachmentStream(
            long id, User user, bool preview = false)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var attachment = _projectAttachmentRepository.GetById(id);
            if (attachment is null) throw new ApiException(ApiStatusCode.NotFound, $"Not found attachment by Id {id}");
            CheckRights(user, attachment.ProjectId, AccessType.None);
            var fileId = attachment.FileId;
            if (preview)
            {
                // With no preview yet, a preview creation message is published and the original
                // file is returned for this call.
                if (attachment.PreviewFileId is null)
                {
                    _documentService.PublishFilePreviewCreateMessage(new List<long> { attachment.Id },
                        user.Id, EntityTypes.ProjectAttachment);
                }

                fileId = attachment.PreviewFileId ?? attachment.FileId;
            }

            return _fileService.Get(fileId);
        }

        /// <summary>
        /// Returns one attachment after checking rights through the entity it belongs to. A task is
        /// loaded via GetProjectTask, a project is checked directly, and an activity is resolved to
        /// its project first. Any other entity type raises BadRequest.
        /// </summary>
        public ProjectAttachment GetAttachment(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            var attachment = _projectAttachmentRepository.GetById(id);
            if (attachment is null) throw new ApiException(ApiStatusCode.NotFound, $"Attachment not found {id}");
            // attachmentId holds EntityId, the id of the owning entity.
            var attachmentId = attachment.EntityId;
            switch (attachment.EntityType)
            {
                case EntityTypes.ProjectTask:
                    GetProjectTask(attachmentId, user, AccessType.None);
                    break;
                case EntityTypes.Project:
                    CheckRights(user, attachmentId, AccessType.None);
                    break;
                case EntityTypes.ProjectTaskActivity:
                    var attrValueActivity = _projectTaskActivityRepository.GetById(attachmentId);
                    if (attrValueActivity is null)
                        throw new ApiException(ApiStatusCode.NotFound, $"Activity not found {attachmentId}");
                    CheckRights(user, attrValueActivity.ProjectId, AccessType.None);
                    break;
                default:
                    throw new ApiException(ApiStatusCode.BadRequest, "Not found case");
            }

            return attachment;
        }

        /// <summary>
        /// Lists the attachments of one task, project or activity. The rights checks match
        /// GetAttachment but use the given id and type.
        /// </summary>
        public List<ProjectAttachment> GetAttachments(
            long id,
            EntityTypes entityTypes,
            User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            switch (entityTypes)
            {
                case EntityTypes.ProjectTask:
                    GetProjectTask(id, user, AccessType.None);
                    break;
                case EntityTypes.Project:
                    CheckRights(user, id, AccessType.None);
                    break;
                case EntityTypes.ProjectTaskActivity:
                    var attrValueActivity = _projectTaskActivityRepository.GetById(id);
                    if (attrValueActivity is null)
                        throw new ApiException(ApiStatusCode.NotFound, $"Activity not found {id}");
                    CheckRights(user, attrValueActivity.ProjectId, AccessType.None);
                    break;
                default:
                    throw new ApiException(ApiStatusCode.BadRequest, "Not found case");
            }

            // Attachments are read only after the rights check for this single entity has passed.
            var attachments = _projectAttachmentRepository.GetByEntity(new List<long> { id }, entityTypes);
            return attachments;
        }

        /// <summary>
        /// Deletes one attachment, marks its task as touched and records a DeleteAttachments
        /// activity holding the deleted attachment as Json. Delete rights on the attachment's
        /// project are required.
        /// </summary>
        public void DeleteAttachment(long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var attachment = _projectAttachmentRepository.GetById(id);
            if (attachment is null) throw new ApiException(ApiStatusCode.NotFound, $"Not found attachment by Id {id}");

            CheckRights(user, attachment.ProjectId, AccessType.Delete);
            // The attachment is removed before its task is resolved, so a missing activity below
            // raises NotFound after the deletion has happened.
            DeleteAttachments(new List<ProjectAttachment> { attachment });

            // The task id comes from the entity. A task attachment uses its own entity id, and an
            // activity attachment uses the activity's TaskId. Any other type gets -1, which skips
            // the Touch call while the activity record is still written with that value.
            var taskId = attachment.EntityId;
            if (attachment.EntityType == EntityTypes.ProjectTask) taskId = attachment.EntityId;
            else if (attachment.EntityType == EntityTypes.ProjectTaskActivity)
            {
                var attrValueActivity = _projectTaskActivityRepository.GetById(attachment.EntityId);
                if (attrValueActivity is null)
                    throw new ApiException(ApiStatusCode.NotFound, $"Task not found {id}");
                taskId = attrValueActivity.TaskId;
            }
            else taskId = -1;

            if (taskId > 0)
                _projectTaskRepository.Touch(new List<long>() { taskId });
            
            var activity = new ProjectTaskActivity
            {
                AuthorId = user.Id,
                TaskId = taskId,
                ProjectId = attachment.ProjectId,
                Type = ProjectTaskActivityType.DeleteAttachments,
                Description = $"Delete attachments {taskId}",
                Json = JsonConvert.SerializeObject(attachment),
            };
            _projectTaskActivityRepository.Save(activity);
        }

        /// <summary>
        /// Finds a task by key and builds its model. If the key lookup finds nothing, the key cache
        /// is tried and the task is reloaded by its cached id. A key found nowhere yields null
        /// rather than an exception.
        /// </summary>
        public ProjectTaskModel GetTask(string key, User user,
            ICollection<ProjectState> states = null, bool includeClosed = true)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            var task = _projectTaskRepository.GetByKey(key, user);
            if (task == null)
            {
                task = _projectTaskCache[key];
                if (task != null)
                {
                    task = _projectTaskRepository.GetById(task.Id, user);
                }
            }
            // The async model builder is waited on synchronously through Result.
            var projectTaskModel = GetProjectTaskModel(user, task, states, includeClosed).Result;
            return projectTaskModel;
        }

        /// <summary>
        /// Builds the full model of one task. It returns null for a null task, checks read rights,
        /// then fills attachments, links and subtasks only when the task's own flags say they
        /// exist.
        /// </summary>
        private async Task<ProjectTaskModel> GetProjectTaskModel(User user, ProjectTask task,
            ICollection<ProjectState> states = null, bool includeClosed = true)
        {
            if (task == null) return null;
            CheckRights(user, task.ProjectId, AccessType.None);

            var taskModel = task.MapProjectTaskModel();

            if (task.HasAttachments)
            {
                taskModel.Attachments = _projectAttachmentRepository.GetByEntity(new List<long> { task.Id }, EntityTypes.ProjectTask);
            }

            if (task.HasLinks)
            {
                // Links are filtered by the given states, so HasLinks is recomputed from the
                // filtered list and can turn false even though the task's flag was set.
                taskModel.Links = _projectTaskRepository.GetLinks(new List<long> { task.Id }, states);
                taskModel.HasLinks = taskModel.Links.FastAny();
            }

            if (task.HasChildren)
            {
                // Children are looked up under this task and within its sprint; a task with no
                // sprint sends an empty sprint list.
                var request = new GetProjectTaskRequest
                {
                    ParentId = taskModel.Id,
                    States = states?.ToList(),
                    SprintIds = task.SprintId is null ? new List<long>() : new List<long> { (long)task.SprintId },
                    IncludeClosed = includeClosed,
                    User = user
                };

                var children = (await GetChildrenAsync(request).ConfigureAwait(false)).ToList();
                if (children.FastAny())
                {
                    var subTasks = new List<ProjectTaskModel>(children.Count);
                    var ids = children.Select(x => x.Id).ToList();
                    // Attributes for all children come from one call grouped by TaskId, while
                    // performers are still fetched once per child.
                    var attributes = _projectTaskAttributeRepository
                        .GetByTaskIds(ids, new List<long>()).GroupBy(x => x.TaskId).ToList();
                    foreach (var child in children)
                    {
                        var childModel = child.MapProjectTaskModel();
                        // A child with no attributes gets null, since FirstOrDefault finds no
                        // group for it.
                        childModel.Attributes = attributes.FirstOrDefault(x => x.Key == child.Id)?.ToList();
                        childModel.Performers = _projectTaskRepository.GetPerformersIdsByTaskId(childModel.Id);
                        childModel.IsDescriptionNotSet = true;
                        subTasks.Add(childModel);
                    }

                    taskModel.SubTasks = subTasks;
                }

                // HasChildren is recomputed from SubTasks, so children filtered out by state no
                // longer count.
                taskModel.HasChildren = taskModel.SubTasks.FastAny();
                // The totals tuple is read by position: Item1 is estimated, Item2 is time left and
                // Item3 is time spent. They are set only for tasks with children.
                var timeTotals = _projectTaskRepository.GetTimeTotals(task.Id);
                taskModel.EstimatedTotal = timeTotals.Item1;
                taskModel.TimeLeftTotal = timeTotals.Item2;
                taskModel.TimeSpentTotal = timeTotals.Item3;
            }

            // Performers and attributes of the task itself are loaded in every case, after the
            // subtask work.
            taskModel.Performers = _projectTaskRepository.GetPerformersIdsByTaskId(task.Id);
            taskModel.Attributes = _projectTaskAttributeRepository.GetByTaskId(task.Id);

            return taskModel;
        }

        private async Task<IEnumerable<ProjectTask>> GetChildrenAsync(GetProjectTaskRequest request)
        {
            // With no states given, children default to ReadyToDo (Active, the state tasks are
            // stored in), Overdue and InProgress. The request object is changed in place.
            if (!request.States.FastAny())
            {
                request.States = new List<ProjectState>
                {
                    ProjectState.ReadyToDo,
                    ProjectState.Overdue,
                    ProjectState.InProgress
                };
            }

            // The caller's request object is used as is, so the default states set above stay on
            // it after this call.
            return await _projectTaskRepository.GetAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Records that the user has read the task, after confirming the task exists for the user
        /// and the user has read rights on its project.
        /// </summary>
        public void MarkAsRead(User user, long taskId)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var task = _projectTaskRepository.GetById(taskId, user);
            if (task == null) throw new ApiException(ApiStatusCode.NotFound, $"Task not found {taskId}");
            CheckRights(user, task.ProjectId, AccessType.None);
            _userReadRepository.Add(taskId, user.Id, EntityTypes.ProjectTask);
        }

        /// <summary>
        /// Builds a task model by id. Unlike the key overload, a missing task raises BadRequest
        /// instead of returning null.
        /// </summary>
        public ProjectTaskModel GetTask(long id 
            , User user, ICollection<ProjectState> states = null, bool includeClosed = true)
        {
            var task = _projectTaskRepository.GetById(id, user);
            var taskModel = GetProjectTaskModel(user, task, states, includeClosed).Result;
            if (taskModel == null) throw new ApiException(ApiStatusCode.BadRequest, $"Task not found {id}");
            return taskModel;
        }

        /// <summary>
        /// Deletes a sprint in two stages. A live sprint (ReadyToDo, InProgress or Overdue) is
        /// moved to a closing state together with its tasks and kept. A sprint already closed or
        /// pending deletion is removed for good, which needs Full rights. Favorites are cleared of
        /// the sprint in both stages.
        /// </summary>
        public void DeleteSprint(
            long id, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var sprint = _projectSprintRepository.GetById(id);
            if (sprint == null) throw new ApiException(ApiStatusCode.NotFound, $"Sprint not found {id}");

            CheckRights(user, sprint.ProjectId, AccessType.Delete);
            
            _userFavoritesCleanupHelper.RemoveSprintsFromFavorites(new List<long> { id });

            var request = new GetProjectTaskRequest
            {
                SprintIds = new List<long> { id }
                , User = user
                , NotCheckState = true
                , IncludeClosed = true
            };

            // NOTE: Получаем список элементов, которые принадлежат удаляемому спринту.
            var children = _projectTaskRepository.GetAsync(request).Result;

            // InProgress or Overdue sprints become InProgressPendingDeletion and their tasks
            // OverduePendingDeletion. A ReadyToDo sprint becomes Completed and its tasks Failed. A
            // sprint in any state not listed here matches no case, so only the favorites removal
            // and cache clearing happen.
            switch (sprint.State)
            {
                case ProjectState.ReadyToDo:
                case ProjectState.InProgress:
                case ProjectState.Overdue:
                    var taskState = ProjectState.Failed;
                    if (sprint.State == ProjectState.InProgress)
                    {
                        sprint.State = ProjectState.InProgressPendingDeletion;
                        taskState = ProjectState.OverduePendingDeletion;
                    }
                    else if (sprint.State == ProjectState.Overdue)
                    {
                        sprint.State = ProjectState.InProgressPendingDeletion;
                        taskState = ProjectState.OverduePendingDeletion;
                    }
                    else
                    {
                        sprint.State = ProjectState.Completed;
                    }

                    _projectTaskRepository.UpdateState(children.Select(x => x.Id).ToList(), taskState, user.Id);
                    // The deleting user is stored on the sprint together with its new state in one
                    // save.
                    sprint.DeleteUserId = user.Id;
                    _projectSprintRepository.Save(sprint);
                    break;

                case ProjectState.Failed:
                case ProjectState.Completed:
                case ProjectState.InProgressPendingDeletion:
                case ProjectState.OverduePendingDeletion:
                    // The final removal asks for Full rights on top of the Delete rights checked
                    // above.
                    CheckRights(user, sprint.ProjectId, AccessType.Full);
                    // Child tasks are deleted in parallel. Parallel.ForEach returns only after all
                    // of them finish, so the sprint and its custom views are removed last.
                    Parallel.ForEach(children, task => DeleteTaskLocal(user, task, false));
                    _projectSprintRepository.Delete(id);
                    _customViewRepository.RemoveByEntity(id, EntityTypes.Sprint);
                    break;
            }

            ClearCache(user);
        }
    }
}
