/*
 * Imports a project from an uploaded zip archive. The handler copies the stored file into a
 * per-import temporary directory, extracts it, and deserializes data.json into a ProjectTree of
 * nested projects, sprints and tasks. SaveProjectTree then walks that tree depth-first, either
 * reusing active records matched by key or name or creating new ones, and writes each resulting id
 * into the node's NewId. After that pass, task links, labels and attribute values are written
 * using those NewId values and the old-to-new maps in ImportContext, and attachment references
 * inside descriptions are rewritten last. The user task records progress and the outcome, and the
 * temporary directory is deleted in the finally block.
 */
using System.Text;
using System.Text.Json;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Users;
using FileMode = System.IO.FileMode;

namespace Storage.Server.Processing.Handlers.Projects
{
    /// <summary>
    /// The fields hold only services and the _whateverSave flag. Everything specific to one import
    /// travels through ImportContext and the tree objects, which the save methods change in place:
    /// they set NewId values and reset ids to 0 before saving.
    /// </summary>
    public sealed class ImportProjectByJsonMessageHandler : IMessageHandler<ImportProjectMessage>
    {
        private readonly ITaskRepository _taskRepository;
        private readonly IProjectService _projectService;
        private readonly IFileService _fileService;
        private readonly IUserService _userService;
        private readonly IProjectRepository _projectRepository;
        private readonly IProjectAttachmentRepository _projectAttachmentRepository;
        private readonly IProjectTaskRepository _projectTaskRepository;
        private readonly IProjectTaskActivityRepository _projectTaskActivityRepository;
        private readonly IProjectLabelRepository _projectLabelRepository;
        private readonly IProjectTaskLabelLinkRepository _projectTaskLabelLinkRepository;
        private readonly IProjectTaskAttributeRepository _projectTaskAttributeRepository;
        /// <summary>
        /// When true, the project, sprint, task and activity steps skip reuse of matching existing
        /// records and always create new ones. Label, attribute and attachment matching ignore it.
        /// Being readonly, it stays the same for the whole life of a handler instance.
        /// </summary>
        private readonly bool _whateverSave;

        public ImportProjectByJsonMessageHandler(
            ITaskRepository taskRepository,
            IProjectService projectService,
            IFileService fileService,
            IUserService userService,
            IProjectRepository projectRepository,
            IProjectAttachmentRepository projectAttachmentRepository,
            IProjectTaskRepository projectTaskRepository,
            IProjectTaskActivityRepository projectTaskActivityRepository,
            IProjectLabelRepository projectLabelRepository,
            IProjectTaskLabelLinkRepository projectTaskLabelLinkRepository,
            IProjectTaskAttributeRepository projectTaskAttributeRepository)
        {
            _projectTaskActivityRepository = projectTaskActivityRepository;
            _projectLabelRepository = projectLabelRepository;
            _projectTaskLabelLinkRepository = projectTaskLabelLinkRepository;
            _projectTaskAttributeRepository = projectTaskAttributeRepository;
            _taskRepository = taskRepository;
            _projectService = projectService;
            _fileService = fileService;
            _userService = userService;
            _projectRepository = projectRepository;
            _projectAttachmentRepository = projectAttachmentRepository;
            _projectTaskRepository = projectTaskRepository;
        }

        /// <summary>
        /// The user task is saved three times at most: as InProgress before any work starts, then
        /// as Ok with Percent 100 and a summary, or as Error with a message. On error the exception
        /// is rethrown after the save, so the caller still sees the failure.
        /// </summary>
        public void Handle(ImportProjectMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            var task = message.Task;
            task.Status = UserTaskStatus.InProgress;
            _taskRepository.Save(task);

            // A fresh Guid subdirectory keeps concurrent imports apart. The same path becomes
            // context.RootPath, where SaveFileAndAttachment looks for the extracted attachment
            // files.
            var tempKey = Guid.NewGuid().ToString();
            var tempDir = Path.Combine(TempFileHelpers.GetTempDir(), tempKey);
            Directory.CreateDirectory(tempDir);
            try
            {
                var request = message.Request;
                var user = _userService.Get(message.Task.OwnerId, false);
                // If GetStream returns null, the copy is skipped and data.zip is still created,
                // but empty.
                var stream = _fileService.GetStream(request.FileId);

                var tempFileData = Path.Combine(tempDir, "data.zip");
                // CreateNew throws if the file already exists. The directory was just created
                // under a new Guid, so the name is free.
                using (var createStream = new FileStream(tempFileData, FileMode.CreateNew))
                {
                    if (stream != null)
                    {
                        stream.CopyTo(createStream);
                        createStream.Flush(true);
                    }

                    createStream.Close();
                }

                // The archive is extracted next to data.zip, so data.json and the attachment files
                // (named by the SHA-1 of their file id) end up directly in tempDir.
                SafeZipExtractor.ExtractToDirectory(tempFileData, tempDir);

                var jsonFileName = Path.Combine(tempDir, "data.json");
                if (!File.Exists(jsonFileName))
                {
                    // An ApiException message reaches the user task unchanged. Any other exception
                    // type is replaced by a generic text in the catch block.
                    throw new ApiException(ApiStatusCode.BadRequestObject,
                        "Архив не является экспортом проекта: в нём нет файла data.json.");
                }

                byte[] projectData;
                using (var fileStream = File.Open(jsonFileName, FileMode.Open))
                {
                    if (fileStream == null)
                    {
                        throw new ApiException(ApiStatusCode.BadRequestObject, $"stream not found {request.FileId}");
                    }

                    using (var ms = new MemoryStream())
                    {
                        fileStream.CopyTo(ms);
                        projectData = ms.ToArray();
                    }
                }

                // Uses default System.Text.Json options, so property names are matched
                // case-sensitively. Malformed JSON throws JsonException, which ends up as the
                // generic error message.
                var projectTree = JsonSerializer.Deserialize<ProjectTree>(Encoding.UTF8.GetString(projectData));
                if (projectTree?.Project == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequestObject, "Архив не содержит данных проекта.");
                }

                // One context is shared by the whole run. Its maps collect ids from every project
                // node, so later steps can resolve references that cross projects.
                var context = new ImportContext
                {
                    User = user,
                    UserTaskId = task.Id,
                    RootPath = tempDir
                };

                // This must run first: SaveLinks, SaveTaskLabelsAndAttributes and
                // RewriteAttachmentLinks depend on the NewId values and on the LabelIds,
                // AttributeIds and AttachmentIds maps it fills.
                SaveProjectTree(projectTree, context);

                // The flattened list holds the same TaskTree instances as the tree, so the NewId
                // values set while saving are visible here.
                var tasks = GetTasks(projectTree);
                SaveLinks(tasks, user);
                SaveTaskLabelsAndAttributes(tasks, context);
                RewriteAttachmentLinks(context);

                // If the root node never got an id, the summary is written without the project
                // name and key.
                Project importedProject = projectTree.NewId is { } rootId
                    ? _projectRepository.GetByIds([rootId]).FirstOrDefault()
                    : null;

                // Counts tasks that were reused or created. For example, with ten tasks in the
                // archive of which one has a null Task, the count is nine.
                var taskCount = tasks.Count(x => x.NewId.HasValue);
                var resultMessage = importedProject != null
                    ? $"Импорт завершён. Проект «{importedProject.Name}» ({importedProject.Key}), задач: {taskCount}."
                    : $"Импорт завершён. Задач: {taskCount}.";

                task.Status = UserTaskStatus.Ok;
                task.Percent = 100;
                task.Message = resultMessage;
                _taskRepository.Save(task);
            }
            catch (Exception e)
            {
                task.Status = UserTaskStatus.Error;
                // Only ApiException text is shown to the user. Details of other failures are kept
                // out of the task message, while the original exception still propagates through
                // throw.
                task.Message = e is ApiException
                    ? e.Message
                    : "Не удалось импортировать проект: архив повреждён или не является экспортом проекта. " +
                      "Подробности в журнале сервера.";
                _taskRepository.Save(task);
                throw;
            }
            finally
            {
                // Recursive delete runs on success and on failure. Every file stream opened in the
                // try block has already been disposed by its using block, so no handle keeps the
                // files open.
                Directory.Delete(tempDir, true);
            }
        }

        /// <summary>
        /// Recursive. For each node it saves or reuses the project, then its labels, attributes and
        /// statuses, then (for the main node) maps task types, then child projects, then sprints
        /// with their tasks. parentId is null only at the top level. taskTypes carries the main
        /// node's type list down to children, because only a node with IsMain defines types.
        /// </summary>
        private void SaveProjectTree(ProjectTree projectTree, ImportContext context, long? parentId = null,
            List<TaskType> taskTypes = null)
        {
            var user = context.User;
            var types = taskTypes;
            if (projectTree.Project == null)
            {
                return;
            }

            var project = projectTree.Project;

            // A project with the same key is reused only if it is active, belongs to the importing
            // user's customer, and _whateverSave is false.
            var findProject = _projectRepository.Get(project.Key);
            if (findProject is { State: ProjectState.Active } && findProject.CustomerId == user.CustomerId &&
                !_whateverSave)
            {
                projectTree.NewId = findProject.Id;
            }
            else
            {
                if (projectTree.IsMain)
                {
                    // Only types that have no NewId yet are attached to the new project. Their Id
                    // is reset to 0 so they are saved as new records rather than as references to
                    // archive ids.
                    project.TaskTypes = projectTree.Types.Where(x => !x.NewId.HasValue).Select(t => t.Type).ToList();
                    foreach (var taskType in project.TaskTypes)
                    {
                        taskType.Id = 0;
                    }
                }

                if (projectTree.Statuses.FastAny())
                {
                    // Statuses already given a NewId by LinkStatuses from the parent are left out,
                    // so only statuses specific to this project are created with it.
                    project.TaskStatuses =
                        projectTree.Statuses.Where(x => !x.NewId.HasValue).Select(t => t.Status).ToList();
                    foreach (var taskType in project.TaskStatuses)
                    {
                        taskType.Id = 0;
                    }
                }

                project.Id = 0;
                project.CustomerId = user.CustomerId;
                project.OwnerId = user.Id;
                // The key is cleared when a project with the same key exists but was not reused
                // (for example, inactive or owned by another customer), so the new record is not
                // saved under that key.
                if (findProject != null)
                {
                    project.Key = null;
                }

                // Membership from the source system is dropped. The project is owned by the
                // importing user.
                project.UserIds.Clear();

                // Если parentId = null, то проект в таком случае нужно сохранять как главный
                if (parentId != null)
                {
                    project.ParentId = parentId;
                }

                var newProject = _projectService.Save(project, user);
                if (newProject != null)
                {
                    projectTree.NewId = newProject.Id;
                }
            }

            // This throws InvalidOperationException when the save returned null. Handle then
            // reports that failure with the generic message.
            var projectNewId = projectTree.NewId.Value;

            if (projectTree.IsMain)
            {
                // Runs before sprints and tasks are saved further down this method, so
                // RootProjectId and RootProjectKey are already set when SaveTask checks keys.
                InitRootProject(projectTree, projectNewId, context);
            }

            SaveProjectLabels(projectTree, projectNewId, context);
            SaveProjectAttributes(projectTree, projectNewId, context);

            if (projectTree.Statuses.FastAny())
            {
                // After saving, statuses are matched by name against those now stored on the
                // project, which fills their NewId.
                ReSaveTaskStatusIds(projectTree.Statuses, projectNewId, EntityTypes.Project, user);
            }

            if (projectTree.IsMain)
            {
                // Types are matched by exact name against those stored on the new project. Archive
                // types with no match keep a null NewId.
                var newProjectTypes = _projectService.GetTypes(projectNewId, user);
                foreach (var type in projectTree.Types)
                {
                    var newProjectType = newProjectTypes.FirstOrDefault(s => s.Name == type.Type.Name);
                    if (newProjectType != null)
                    {
                        type.NewId = newProjectType.Id;
                    }
                }

                // For the main node, its own types are passed on. Other nodes pass on whatever
                // list they received.
                types = projectTree.Types;
            }

            if (projectTree.Childs.FastAny())
            {
                foreach (var child in projectTree.Childs)
                {
                    if (child.Statuses.FastAny())
                    {
                        LinkStatuses(projectTree, child.Statuses);
                    }

                    if (child.Types.FastAny())
                    {
                        foreach (var type in child.Types)
                        {
                            // Same mapping for types: a child type with a matching OldId gets the
                            // new id both in NewId and in Type.Id.
                            var findType = projectTree.Types.FirstOrDefault(x => x.OldId == type.OldId);
                            if (findType != null)
                            {
                                if (findType.NewId.HasValue)
                                {
                                    type.NewId = findType.NewId;
                                    type.Type.Id = findType.NewId.Value;
                                }
                            }
                        }
                    }

                    SaveProjectTree(child, context, projectNewId, types);
                }
            }

            foreach (var sprint in projectTree.Sprints)
            {
                var statuses = sprint.Statuses;
                // Sprint statuses are linked to project statuses before the sprint is saved, so
                // only statuses unique to the sprint are created with it.
                LinkStatuses(projectTree, statuses);
                SaveSprint(sprint, context, projectNewId, types);
            }
        }

        /// <summary>
        /// Stores the root project id and its stored key in the context. It then computes the
        /// highest task number among the archive's task keys for that key and passes it to
        /// EnsureMaxId, but only when that number is positive.
        /// </summary>
        private void InitRootProject(ProjectTree projectTree, long rootProjectId, ImportContext context)
        {
            context.RootProjectId = rootProjectId;
            context.RootProjectKey = _projectRepository.GetByIds([rootProjectId])
                .FirstOrDefault()
                ?.Key;

            // With no key, RootProjectKey stays null or empty, and SaveTask passes it as is to
            // ProjectTaskKeys.CanKeep.
            if (string.IsNullOrEmpty(context.RootProjectKey))
            {
                return;
            }

            var maxNumber = ProjectTaskKeys.GetMaxNumber(
                GetTasks(projectTree).Select(t => t.Task?.Key),
                context.RootProjectKey);

            if (maxNumber > 0)
            {
                _projectRepository.EnsureMaxId(rootProjectId, maxNumber);
            }
        }

        /// <summary>
        /// Matches each status by OldId against the given project node's statuses and copies the
        /// new id into NewId and Status.Id. Statuses with no match, or matched to a status without
        /// a NewId, are left unchanged and are later created as new.
        /// </summary>
        private static void LinkStatuses(ProjectTree projectTree, List<TaskStatus> taskStatusList)
        {
            if (taskStatusList.FastAny())
            {
                foreach (var status in taskStatusList)
                {
                    var findStatus = projectTree.Statuses
                        .FirstOrDefault(x => x.OldId == status.OldId);
                    if (findStatus != null)
                    {
                        if (findStatus.NewId.HasValue)
                        {
                            status.NewId = findStatus.NewId;
                            status.Status.Id = findStatus.NewId.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A sprint is reused when an active sprint with the same name already exists in the target
        /// project and _whateverSave is false. A null projectNewId throws at the .Value access
        /// below.
        /// </summary>
        private void SaveSprint(SprintTree sprint, ImportContext context, long? projectNewId,
            List<TaskType> taskTypes = null)
        {
            if (sprint.Sprint == null)
            {
                return;
            }

            var user = context.User;
            var projectId = projectNewId.Value;

            var findSprint = _projectService.GetSprint(sprint.Sprint.Name, projectNewId.Value);
            if (findSprint is { State: ProjectState.Active } && !_whateverSave)
            {
                sprint.NewId = findSprint.Id;
            }
            else
            {
                var newSprint = sprint.Sprint;
                newSprint.Id = 0;
                newSprint.ProjectId = projectNewId.Value;
                // As with projects, only sprint statuses still without a NewId are attached and
                // created, with Id reset to 0.
                if (sprint.Statuses.FastAny())
                {
                    newSprint.TaskStatuses =
                        sprint.Statuses.Where(x => !x.NewId.HasValue).Select(t => t.Status).ToList();
                    foreach (var taskType in newSprint.TaskStatuses)
                    {
                        taskType.Id = 0;
                    }
                }

                var saveSprint = _projectService.Save(newSprint, user);
                if (saveSprint != null)
                {
                    sprint.NewId = saveSprint.Id;
                }
            }

            var statuses = sprint.Statuses;
            // Statuses are re-read by name from the saved sprint, so a NewId taken from the
            // project level may be replaced by the id of the sprint's own status with that name.
            // This throws if the sprint save returned null.
            ReSaveTaskStatusIds(statuses, sprint.NewId.Value, EntityTypes.Sprint, user);

            foreach (var task in sprint.Tasks)
            {
                // The sprint's statuses and the inherited types are passed down so each task can
                // translate its archive Status and TypeId.
                SaveTask(task, context, projectId, sprint.NewId!.Value, statuses, taskTypes);
            }
        }

        /// <summary>
        /// The local named project holds the task model. A task is reused only if its key is
        /// already in use for this user, a task with that key is found under the root project, that
        /// task is active, and _whateverSave is false.
        /// </summary>
        private void SaveTask(TaskTree task, ImportContext context, long projectNewId, long sprintNewId,
            List<TaskStatus> taskStatuses, List<TaskType> taskTypes, long? parentTaskId = null)
        {
            if (task.Task == null)
            {
                return;
            }

            var user = context.User;
            var project = task.Task;
            var numberInUse = !string.IsNullOrEmpty(project.Key) &&
                              _projectTaskRepository.GetByKey(project.Key, user) != null;

            var findTask = numberInUse
                ? _projectTaskRepository.GetByKeyInRoot(project.Key, context.RootProjectId)
                : null;
            if (findTask is { State: ProjectState.Active } && !_whateverSave)
            {
                task.NewId = findTask.Id;
                project.ProjectId = findTask.ProjectId;
                // The reused task is queued for attachment link rewriting only when its stored
                // description equals the archive's. Only then does it still contain the archive's
                // attachment ids.
                if (findTask.Description == project.Description)
                {
                    AddIfHasLinks(context.TaskIdsWithLinks, findTask.Id, project.Description);
                }
            }
            else
            {
                project.Id = 0;
                project.ProjectId = projectNewId;
                project.AuthorId = user.Id;
                project.SprintId = sprintNewId;
                // KeepKey is decided from the archive key, the root project key, and whether the
                // key is already in use.
                project.KeepKey = ProjectTaskKeys.CanKeep(project.Key, context.RootProjectKey, numberInUse);

                // Translates the archive status id. If the matched status never got a NewId,
                // Status becomes null. If there is no match at all, the archive value stays.
                var findStatus = taskStatuses.FirstOrDefault(t => t.OldId == project.Status);
                if (findStatus != null)
                {
                    project.Status = findStatus.NewId;
                }

                // Translates the archive type id only when a mapped type exists. Otherwise TypeId
                // keeps its archive value.
                var findTaskType = taskTypes.FirstOrDefault(t => t.OldId == project.TypeId);
                if (findTaskType != null)
                {
                    if (findTaskType.NewId != null)
                    {
                        project.TypeId = findTaskType.NewId.Value;
                    }
                }

                if (parentTaskId != null)
                {
                    project.ParentId = parentTaskId;
                }

                var newTask = _projectService.Save(project, user);
                if (newTask != null)
                {
                    task.NewId = newTask.Id;
                    AddIfHasLinks(context.TaskIdsWithLinks, newTask.Id, project.Description);
                }
            }

            // When the task was neither reused nor saved, its children, activities and attachments
            // are skipped, because they would have no task id to attach to.
            if (!task.NewId.HasValue)
            {
                return;
            }

            if (task.HasChilds)
            {
                // Children are saved after their parent so they can receive its new id as
                // parentTaskId. This also applies when the parent was reused.
                foreach (var child in task.Childs)
                {
                    SaveTask(child, context, projectNewId, sprintNewId, taskStatuses, taskTypes,
                        task.NewId);
                }
            }

            if (task.Activities.FastAny())
            {
                // Runs only when the archive lists activities, and only after the task has an id.
                SaveActivities(task, context, projectNewId);
            }

            if (task.HasAttachments)
            {
                SaveFileAndAttachment(project.Attachments, task.NewId.Value, EntityTypes.ProjectTask, projectNewId,
                    context);
            }
        }

        /// <summary>
        /// Loads the task's existing comments once. Each archive activity is matched against them
        /// by description, with attachment ids stripped. A matched comment is removed from the
        /// list, so it can match at most once. For example, if the archive has two identical
        /// comments and the task already has one, the first reuses it and the second creates a new
        /// activity. Only comments are loaded, so reuse never matches any other activity type.
        /// </summary>
        private void SaveActivities(TaskTree task, ImportContext context, long projectNewId)
        {
            var user = context.User;
            var currentActivities = _projectService.Get(new ProjectTaskActivityRequest
            {
                TaskId = task.NewId!.Value,
                User = user,
                Types = [(int)ProjectTaskActivityType.Comment]
            }).ToList();

            foreach (var act in task.Activities)
            {
                var description = ProjectAttachmentLinks.WithoutIds(act.Description);
                long activityId;
                var findActivity = currentActivities.FirstOrDefault(a =>
                    ProjectAttachmentLinks.WithoutIds(a.Description) == description);
                if (findActivity != null && !_whateverSave)
                {
                    activityId = findActivity.Id;
                    currentActivities.Remove(findActivity);
                    // As with tasks, a reused activity is queued for link rewriting only if its
                    // stored text is exactly the archive text.
                    if (findActivity.Description == act.Description)
                    {
                        AddIfHasLinks(context.ActivityIdsWithLinks, findActivity.Id, act.Description);
                    }
                }
                else
                {
                    var saveActivity = _projectService.Save(new ProjectTaskActivity
                    {
                        Id = 0,
                        TaskId = task.NewId!.Value,
                        ProjectId = projectNewId,
                        AuthorId = act.AuthorId,
                        Description = act.Description,
                        Type = act.Type,
                        Json = act.Json?.ToString(),
                        HasAttachments = act.HasAttachments,
                        FileIds = act.FileIds
                    }, user);
                    activityId = saveActivity.Id;
                    AddIfHasLinks(context.ActivityIdsWithLinks, saveActivity.Id, act.Description);
                }

                // Attachments are saved against activityId, which is either the reused or the new
                // activity.
                if (act.HasAttachments)
                {
                    SaveFileAndAttachment(act.Attachments, activityId, EntityTypes.ProjectTaskActivity,
                        projectNewId, context);
                }
            }
        }

        /// <summary> Запоминает запись, если её описание содержит ссылки на вложения — чтобы переписать их позже. </summary>
        private static void AddIfHasLinks(List<long> ids, long id, string description)
        {
            if (ProjectAttachmentLinks.GetIds(description).Count > 0)
            {
                ids.Add(id);
            }
        }

        /// <summary>
        /// Runs after all attachments are saved, so AttachmentIds is complete. If nothing was
        /// mapped, there is nothing to replace. Each recorded task and activity is read again, and
        /// it is written back only if the replacement actually changed its description.
        /// </summary>
        private void RewriteAttachmentLinks(ImportContext context)
        {
            if (context.AttachmentIds.Count == 0)
            {
                return;
            }

            foreach (var taskId in context.TaskIdsWithLinks)
            {
                var task = _projectTaskRepository.GetById(taskId, context.User);
                var description = ProjectAttachmentLinks.Replace(task?.Description, context.AttachmentIds);
                if (task != null && description != task.Description)
                {
                    _projectTaskRepository.UpdateDescription(taskId, description, task.HasAttachments,
                        task.Description);
                }
            }

            foreach (var activityId in context.ActivityIdsWithLinks)
            {
                var activity = _projectTaskActivityRepository.GetById(activityId);
                var description = ProjectAttachmentLinks.Replace(activity?.Description, context.AttachmentIds);
                if (activity != null && description != activity.Description)
                {
                    _projectTaskActivityRepository.UpdateDescription(activityId, description);
                }
            }
        }

        /// <summary>
        /// Maps archive attachment ids to new attachment ids in context.AttachmentIds. An id that
        /// is already mapped is skipped, so an attachment referenced twice gets one record. An
        /// attachment whose Hash matches an existing attachment of the entity is reused. Otherwise
        /// its file is read from the extraction directory and saved, linked to the user task, and
        /// recorded as a new attachment. A missing file is skipped silently and leaves no mapping,
        /// so links pointing to it are not rewritten.
        /// </summary>
        private void SaveFileAndAttachment(List<ProjectAttachment> attachments, long entityNewId,
            EntityTypes entityType, long projectNewId, ImportContext context)
        {
            if (attachments == null)
            {
                return;
            }

            var user = context.User;
            var userTaskId = context.UserTaskId;
            var tempDir = context.RootPath;
            // The existing attachments are loaded once, before the loop. Attachments created
            // inside the loop are not added to current, so two archive attachments with the same
            // Hash both create records.
            var current = _projectAttachmentRepository.GetByEntity([entityNewId], entityType);

            foreach (var attachment in attachments)
            {
                if (context.AttachmentIds.ContainsKey(attachment.Id))
                {
                    continue;
                }

                var match = current.FirstOrDefault(a => a.Hash == attachment.Hash);
                if (match != null)
                {
                    context.AttachmentIds[attachment.Id] = match.Id;
                    continue;
                }

                // The extracted file name is the SHA-1 of the file id's decimal text. For example,
                // FileId 42 is looked up under the hash of the string "42".
                var fileName = Path.Combine(tempDir, StringHelper.GetSha1Hash($"{attachment.FileId}"));
                if (File.Exists(fileName))
                {
                    using (var fileStream = File.Open(fileName, FileMode.Open))
                    {
                        var fileItem = new FileEntity
                        {
                            AccessModifier = (int)FileAccessModifier.Private,
                            Name = attachment.Name,
                            MimeType = FileMimeType.GetMimeType(attachment.Name),
                            Size = fileStream.Length,
                            Description = attachment.Name,
                            OwnerId = user.Id
                        };

                        // The stream stays open only for this call and the following saves, and it
                        // is disposed when the using block ends.
                        var saveFile = _fileService.Save(new SaveFileServiceRequest
                        {
                            SkipSaveLocalStorage = true,
                            Item = fileItem,
                            Stream = fileStream,
                            User = user
                        });

                        _taskRepository.AddLink(new TaskLinked
                        {
                            FileId = saveFile.Id,
                            TaskId = userTaskId,
                            UserId = user.Id
                        });

                        var saveAttachment = _projectService.Save(new ProjectAttachment
                        {
                            EntityId = entityNewId,
                            EntityType = entityType,
                            ProjectId = projectNewId,
                            FileId = saveFile.Id,
                            Name = attachment.Name,
                            OwnerId = user.Id,
                            Type = attachment.Type
                        }, user);
                        if (saveAttachment != null)
                        {
                            context.AttachmentIds[attachment.Id] = saveAttachment.Id;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches statuses by exact name against the statuses now stored on the given project or
        /// sprint. A status with no name match keeps whatever NewId it had before.
        /// </summary>
        private void ReSaveTaskStatusIds(List<TaskStatus> statuses, long entityId, EntityTypes entityType, User user)
        {
            var currentProjectStatuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
                { EntityIds = [entityId], EntityType = entityType }, user);
            foreach (var status in statuses)
            {
                var findStatus = currentProjectStatuses.FirstOrDefault(s => s.Name == status.Status.Name);
                if (findStatus != null)
                {
                    status.NewId = findStatus.Id;
                }
            }
        }

        /// <summary>
        /// Labels are matched case-insensitively by name. Newly created labels are added to
        /// existing, so "Bug" and "bug" in the archive map to one label. If Upsert returns null,
        /// that label stays unmapped and tasks lose the reference in SaveTaskLabels.
        /// </summary>
        private void SaveProjectLabels(ProjectTree projectTree, long projectNewId, ImportContext context)
        {
            if (projectTree.Labels == null || projectTree.Labels.Count == 0)
            {
                return;
            }

            var existing = _projectLabelRepository.GetByProject(projectNewId) ?? [];
            foreach (var label in projectTree.Labels)
            {
                var current = existing.FirstOrDefault(l =>
                    string.Equals(l.Name, label.Name, StringComparison.OrdinalIgnoreCase));
                if (current == null)
                {
                    current = _projectLabelRepository.Upsert(new ProjectLabelEntity
                    {
                        Id = 0,
                        OwnerId = context.User.Id,
                        ProjectId = projectNewId,
                        Name = label.Name,
                        Color = label.Color,
                        Order = label.Order
                    });
                    if (current == null)
                    {
                        continue;
                    }

                    existing.Add(current);
                }

                context.LabelIds[label.Id] = current.Id;
            }
        }

        private void SaveProjectAttributes(ProjectTree projectTree, long projectNewId, ImportContext context)
        {
            if (projectTree.Attributes == null || projectTree.Attributes.Count == 0)
            {
                return;
            }

            // The existing attribute links of the project form the match list. New links are
            // appended to it so later duplicates in the archive reuse them.
            var existing = _projectService.GetAttLinks(projectNewId, context.User) ?? [];
            foreach (var link in projectTree.Attributes)
            {
                // Array-valued and Predefined attributes are never imported, and
                // SaveTaskAttributes skips array values as well.
                if (link.ValueType == ProjectAttributeValueType.Array)
                {
                    continue;
                }

                if (link.Type == ProjectAttributeType.Predefined)
                {
                    continue;
                }

                var oldAttributeId = link.AttributeId;
                var current = existing.FirstOrDefault(a => string.Equals(a.Name, link.Name, StringComparison.OrdinalIgnoreCase)
                                                           && a.ValueType == link.ValueType);
                if (current == null)
                {
                    link.Id = 0;
                    link.AttributeId = 0;
                    link.ProjectId = projectNewId;
                    // A link with no Type is saved as Text.
                    link.Type ??= ProjectAttributeType.Text;

                    if (link.Values != null)
                    {
                        foreach (var value in link.Values)
                        {
                            value.Id = 0;
                        }
                    }

                    current = _projectService.Save(link, context.User);
                    if (current == null)
                    {
                        continue;
                    }

                    existing.Add(current);
                }

                context.AttributeIds[oldAttributeId] = current.AttributeId;
            }
        }

        /// <summary>
        /// Runs only after the whole tree is saved, because LabelIds and AttributeIds are filled
        /// from every project node and a task may refer to any of them.
        /// </summary>
        private void SaveTaskLabelsAndAttributes(List<TaskTree> tasks, ImportContext context)
        {
            foreach (var task in tasks)
            {
                if (!task.NewId.HasValue)
                {
                    continue;
                }

                SaveTaskLabels(task, context);
                SaveTaskAttributes(task, context);
            }
        }

        private void SaveTaskLabels(TaskTree task, ImportContext context)
        {
            if (task.LabelIds == null || task.LabelIds.Count == 0)
            {
                return;
            }

            var taskId = task.NewId.Value;
            // Archive label ids are translated through the context, and unmapped ones are dropped.
            // Duplicates are removed after translation. For example, [5, 7, 5] with only 5 mapped
            // to 20 becomes [20].
            var labelIds = task.LabelIds
                .Where(context.LabelIds.ContainsKey)
                .Select(id => context.LabelIds[id])
                .Distinct()
                .ToList();
            if (labelIds.Count == 0)
            {
                return;
            }

            var existing = _projectTaskLabelLinkRepository.GetByEntity(taskId, EntityTypes.ProjectTask)
                .Select(l => l.LabelId)
                .ToHashSet();
            // Only labels not yet linked to the task are saved, in one batch. If the task already
            // carries label 20, the example above saves nothing.
            var toSave = labelIds
                .Where(id => !existing.Contains(id))
                .Select(id => new ProjectTaskLabelLinkEntity
                    { EntityId = taskId, EntityType = EntityTypes.ProjectTask, LabelId = id })
                .ToList();
            if (toSave.Count > 0)
            {
                _projectTaskLabelLinkRepository.Save(toSave);
            }
        }

        private void SaveTaskAttributes(TaskTree task, ImportContext context)
        {
            var attributes = task.Task?.Attributes;
            if (attributes == null || attributes.Count == 0)
            {
                return;
            }

            var taskId = task.NewId.Value;
            var existing = _projectTaskAttributeRepository.GetByTaskId(taskId) ?? [];
            foreach (var value in attributes)
            {
                if (value.ValueType == ProjectAttributeValueType.Array)
                {
                    continue;
                }

                if (!context.AttributeIds.TryGetValue(value.AttributeId, out var attributeId))
                {
                    continue;
                }

                // Values already stored for the same attribute are gathered. If any one of them
                // equals the archive value, the value is skipped.
                var sameAttribute = existing.Where(e => e.AttributeId == attributeId).ToList();
                if (sameAttribute.Any(e => e.Value == value.Value))
                {
                    continue;
                }

                _projectService.SaveAttributeValue(new ProjectTaskAttributeValue
                    {
                        Id = sameAttribute.Count == 1 ? sameAttribute[0].Id : 0,
                        TaskId = taskId,
                        AttributeId = attributeId,
                        Value = value.Value,
                        ValueType = value.ValueType
                    },
                    context.User);
            }
        }

        /// <summary>
        /// Creates links only from the source side (FromId equals the task's old id), so a link
        /// listed on both tasks is handled once. The target is found by old id among all imported
        /// tasks. Links whose source or target has no new id are skipped, and a link already
        /// present between the same two new ids is not saved again.
        /// </summary>
        private void SaveLinks(List<TaskTree> tasks, User user)
        {
            var tasksHasLinks = tasks.Where(t => t.HasLinks).ToList();
            foreach (var task in tasksHasLinks)
            {
                if (task.Task.Links == null)
                {
                    continue;
                }

                List<ProjectTaskLink> currentProjectTaskLinks;
                if (task.NewId != null)
                {
                    currentProjectTaskLinks = _projectService.GetLinks([task.NewId.Value], user);

                    foreach (var link in task.Task.Links)
                    {
                        if (link.FromId != task.OldId)
                        {
                            continue;
                        }

                        var findTask = tasks.FirstOrDefault(t => t.OldId == link.ToId);
                        if (findTask == null)
                        {
                            continue;
                        }

                        if (!findTask.NewId.HasValue)
                        {
                            continue;
                        }

                        link.Id = 0;
                        // The link takes the task's ProjectId. For a task that was newly saved,
                        // this was set to the new project id before saving; for a reused task, to
                        // the project it already belongs to.
                        link.ProjectId = task.Task.ProjectId;
                        link.FromId = task.NewId.Value;
                        link.ToId = findTask.NewId.Value;
                        if (currentProjectTaskLinks
                                .FirstOrDefault(l => l.FromId == link.FromId && l.ToId == link.ToId) ==
                            null)
                        {
                            _projectService.SaveLink(link, user);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the tree: tasks of child projects come first, then this node's sprint tasks.
        /// Child project nodes are visited recursively.
        /// </summary>
        private static List<TaskTree> GetTasks(ProjectTree projectTree)
        {
            var result = new List<TaskTree>();

            if (projectTree.Childs.FastAny())
            {
                foreach (var child in projectTree.Childs)
                {
                    result.AddRange(GetTasks(child));
                }
            }

            foreach (var sprintsTree in projectTree.Sprints)
            {
                result.AddRange(GetTasks(sprintsTree.Tasks));
            }

            return result;
        }

        /// <summary>
        /// Within a list, a task's descendants are added before the task itself. For example, task
        /// A with child B yields [B, A].
        /// </summary>
        private static List<TaskTree> GetTasks(List<TaskTree> tasksTree)
        {
            var result = new List<TaskTree>();
            foreach (var taskTree in tasksTree)
            {
                if (taskTree.HasChilds)
                {
                    result.AddRange(GetTasks(taskTree.Childs));
                }

                result.Add(taskTree);
            }

            return result;
        }

        /// <summary>
        /// Shape of data.json: one node per project, nested through Childs. NewId is null until the
        /// project is saved or reused. Labels and Attributes are not initialized here, so the code
        /// checks them for null.
        /// </summary>
        internal sealed class ProjectTree
        {
            public long OldId { get; set; }
            public long? NewId { get; set; }
            public bool IsMain { get; set; }
            public ProjectModel Project { get; set; }
            public List<SprintTree> Sprints { get; set; }
            public List<ProjectTree> Childs { get; set; }
            public List<TaskType> Types { get; set; }
            public List<TaskStatus> Statuses { get; set; }
            public List<ProjectLabelEntity> Labels { get; set; }
            public List<ProjectAttributeLink> Attributes { get; set; }
            public List<ProjectFlexibleTableLink> FlexibleTables { get; set; }

            public ProjectTree()
            {
                Sprints = [];
                Childs = [];
                Types = [];
                Statuses = [];
            }
        }

        /// <summary>
        /// A sprint node. Its Statuses are linked to project statuses by OldId and then remapped by
        /// name after the sprint is saved.
        /// </summary>
        internal sealed class SprintTree
        {
            public long OldId { get; set; }
            public long? NewId { get; set; }
            public SprintModel Sprint { get; set; }
            public List<TaskTree> Tasks { get; set; }
            public List<TaskStatus> Statuses { get; set; }

            public SprintTree()
            {
                Tasks = [];
                Statuses = [];
            }
        }

        /// <summary>
        /// A task node. HasChilds, HasAttachments and HasLinks come from the archive and decide
        /// whether children, attachments and links are processed at all. LabelIds hold archive
        /// label ids, which are translated through ImportContext.LabelIds.
        /// </summary>
        internal sealed class TaskTree
        {
            public long OldId { get; set; }
            public long? NewId { get; set; }
            public bool HasChilds { get; set; }
            public bool HasAttachments { get; set; }
            public bool HasLinks { get; set; }
            public long? ParentId { get; set; }
            public ProjectTaskModel Task { get; set; }
            public List<ProjectTaskActivityModel> Activities { get; set; }
            public List<TaskTree> Childs { get; set; }
            public List<long> LabelIds { get; set; }

            public TaskTree()
            {
                Activities = [];
                Childs = [];
            }
        }

        /// <summary>
        /// Pairs an archive type id with the new id, which is filled by name lookup on the main
        /// project or copied by OldId to child nodes.
        /// </summary>
        internal sealed class TaskType
        {
            public long OldId { get; set; }
            public long? NewId { get; set; }
            public ProjectTaskType Type { get; set; }
        }

        /// <summary>
        /// Pairs an archive status id with its new id. SaveTask compares OldId with a task's
        /// archive Status value.
        /// </summary>
        internal sealed class TaskStatus
        {
            public long OldId { get; set; }
            public long? NewId { get; set; }
            public ProjectStatusType Status { get; set; }
        }

        /// <summary>
        /// Shared state for one import. The dictionaries map archive ids to new ids for
        /// attachments, labels and attributes. The two lists hold the new ids of tasks and
        /// activities whose descriptions still reference archive attachment ids and are rewritten
        /// at the end.
        /// </summary>
        internal sealed class ImportContext
        {
            public User User { get; set; }
            public long UserTaskId { get; set; }
            public string RootPath { get; set; }
            public long RootProjectId { get; set; }
            public string RootProjectKey { get; set; }
            public Dictionary<long, long> AttachmentIds { get; } = new Dictionary<long, long>();
            public List<long> TaskIdsWithLinks { get; } = [];
            public List<long> ActivityIdsWithLinks { get; } = [];
            public Dictionary<long, long> LabelIds { get; } = new Dictionary<long, long>();
            public Dictionary<long, long> AttributeIds { get; } = new Dictionary<long, long>();
        }

        internal sealed class FileAttachment
        {
            public long FileId { get; set; }
            public string FileName { get; set; }
        }
    }
}
