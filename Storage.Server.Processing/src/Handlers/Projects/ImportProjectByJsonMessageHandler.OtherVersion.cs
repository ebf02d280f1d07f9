/*
 * Imports a project hierarchy from an uploaded archive. The file is copied into a per-message temp
 * folder and unpacked, and its data.json is read as a ProjectTree. SaveProjectTree then walks the
 * tree depth-first, creating or reusing projects, statuses, types, sprints, tasks, comments and
 * attachments. As it goes, it records each record's new id in the tree's NewId fields, and later
 * steps use those ids to translate the archive's old ids. For that reason statuses and types are
 * resolved before children and sprints, and task links are saved only once the whole tree exists.
 * The user task moves from InProcess to Completed, or to Canceled if anything throws.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Processing.Helpers;
using Storage.Server.Services.Files;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.Projects;

/// <summary>
/// Handles one ImportProjectMessage per Handle call. _rootPath is instance state that
/// SaveFileAndAttachment reads, so one instance cannot run two imports at the same time.
/// </summary>
public sealed class ImportProjectByJsonMessageHandler : IMessageHandler<ImportProjectMessage>
{
    private readonly ITaskRepository _taskRepository;
    private readonly IProjectService _projectService;
    private readonly IFileService _fileService;
    private readonly IUserService _userService;
    private readonly IProjectRepository _projectRepository;
    private readonly IProjectAttachmentRepository _projectAttachmentRepository;
    /// <summary>
    /// Temp folder of the import in progress. Handle sets it at the start and deletes it in its
    /// finally block, and attachment files are looked up under it.
    /// </summary>
    private string? _rootPath;
    /// <summary>
    /// Readonly and set only here, to false. Every !_whateverSave test is therefore true, and a
    /// matching existing record in Normal state is always reused instead of being saved again.
    /// </summary>
    private readonly bool _whateverSave = false;

    public ImportProjectByJsonMessageHandler(
        ITaskRepository taskRepository,
        IProjectService projectService,
        IFileService fileService,
        IUserService userService,
        IProjectRepository projectRepository,
        IProjectAttachmentRepository projectAttachmentRepository)
    {
        _taskRepository = taskRepository;
        _projectService = projectService;
        _fileService = fileService;
        _userService = userService;
        _projectRepository = projectRepository;
        _projectAttachmentRepository = projectAttachmentRepository;
    }

    public void Handle(ImportProjectMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var userTask = message.Task;
        // The status is persisted before any file work, so it reads InProcess for the whole
        // import.
        userTask.Status = UserTaskStatus.InProcess;
        _ = _taskRepository.Save(userTask);

        // A fresh GUID folder under the temp dir keeps the extracted files of different imports
        // apart.
        var guid = Guid.NewGuid().ToString();
        var tempDir = TempFileHelpers.GetTempDir();
        _rootPath = Path.Combine(tempDir, guid);
        _ = Directory.CreateDirectory(_rootPath);

        try
        {
            var request = message.Request;
            var user = _userService.Get(message.Task.OwnerId, false);
            var stream = _fileService.GetStream(request.FileId);
            // The stored file is copied to disk first because ZipFile.ExtractToDirectory reads
            // from a path. If GetStream returned null, the zip file is left empty, extraction then
            // throws, and the task ends Canceled.
            var zipFilePath = Path.Combine(_rootPath, "data.zip");
            using (var zipStream = new FileStream(zipFilePath, FileMode.CreateNew))
            {
                if (stream != null)
                {
                    stream.CopyTo(zipStream);
                    zipStream.Flush(true);
                }

                zipStream.Close();
            }

            // Extracts next to data.zip. Besides data.json, the archive carries the attachment
            // files, named by StringHelper.GetSha1Hash of their old file id.
            ZipFile.ExtractToDirectory(zipFilePath, _rootPath);

            byte[] buffer;
            using (var jsonStream = File.Open(Path.Combine(_rootPath, "data.json"), FileMode.Open))
            {
                if (jsonStream == null)
                    throw new ApiException(ApiStatusCode.BadRequest, $"stream not found {request.FileId}");
                using (var ms = new MemoryStream())
                {
                    jsonStream.CopyTo(ms);
                    buffer = ms.ToArray();
                }
            }
            // The JSON is decoded as UTF-8 and deserialized with default System.Text.Json options,
            // so property names must match the tree classes exactly, including case.
            var message1 = System.Text.Encoding.UTF8.GetString(buffer);
            var projectTree = JsonSerializer.Deserialize<ProjectTree>(message1);
            // A literal null document yields no tree, and the task is then marked Completed
            // without importing anything.
            if (projectTree != null)
            {
                // Root call, with no parent project and no inherited task types. The types list
                // handed below the root is filled only when the root has IsMain set.
                SaveProjectTree(projectTree, user, userTask.Id, null, null);
                // Links are saved only after the whole tree is stored, because a link may point at
                // a task in a later sprint or child project whose NewId is not known earlier.
                var tasks = GetTasks(projectTree);
                SaveLinks(tasks, user);
            }

            userTask.Status = UserTaskStatus.Completed;
            _ = _taskRepository.Save(userTask);
        }
        catch (Exception)
        {
            // Any failure marks the task Canceled and rethrows. Records already saved by earlier
            // steps stay in place.
            userTask.Status = UserTaskStatus.Canceled;
            _ = _taskRepository.Save(userTask);
            throw;
        }
        finally
        {
            // Runs on success and failure alike, removing data.zip, data.json and all extracted
            // attachment files.
            Directory.Delete(_rootPath, true);
        }
    }

    /// <summary>
    /// Imports one project node, then recursively its child projects and its sprints. parentId is
    /// the new id of the enclosing project, and taskTypes are the mapped types inherited from it.
    /// </summary>
    private void SaveProjectTree(ProjectTree projectTree, User user, long userTaskId, long? parentId = null, List<TaskType> taskTypes = null)
    {
        var types = taskTypes;
        // For a node without a project, neither the node nor its children or sprints are imported.
        if (projectTree.Project == null) return;

        var project = projectTree.Project;
        // An existing project with the same Key in Normal state is reused, so re-running an import
        // does not duplicate it. Any other state leads to a new project.
        var existsProject = _projectRepository.Get(project.Key);
        if (existsProject != null && existsProject.State == ProjectState.Normal && !_whateverSave)
        {
            projectTree.NewId = existsProject.Id;
        }
        else
        {
            if (projectTree.IsMain)
            {
                // Only types without a NewId are sent with the project. Id 0 makes the service
                // create them as new rows instead of writing to the source ids.
                project.TaskTypes = projectTree.Types.Where(x => !x.NewId.HasValue).Select(t => t.Type).ToList();
                foreach (var prType in project.TaskTypes)
                {
                    prType.Id = 0;
                }
            }

            if (projectTree.Statuses.FastAny())
            {
                // Statuses already mapped from a parent (NewId set by LinkStatuses) are excluded,
                // so only the statuses specific to this node are created.
                project.TaskStatuses = projectTree.Statuses.Where(x => !x.NewId.HasValue).Select(t => t.Status).ToList();
                foreach (var prType in project.TaskStatuses)
                {
                    prType.Id = 0;
                }
            }

            // Ownership moves to the importing user and their customer, and UserIds is emptied, so
            // project membership is not carried over.
            project.Id = 0;
            project.CustomerId = user.CustomerId;
            project.OwnerId = user.Id;
            project.Key = null;
            project.UserIds.Clear();
            if (parentId.HasValue)
            {
                project.ParentId = parentId;
            }
            var resultProject = _projectService.Save(project, user);
            if (resultProject != null)
            {
                projectTree.NewId = resultProject.Id;
            }
        }
        // If no existing project was found and Save returned nothing, NewId is still null here.
        // The cast then throws, which cancels the whole import.
        var projectNewId = (long)projectTree.NewId!;

        if (projectTree.Statuses.FastAny())
        {
            // Statuses are matched by name against those now attached to the project, so each one
            // carries the project's real status id. This also runs for reused projects.
            ReSaveTaskStatusIds(projectTree.Statuses, projectNewId, EntityTypes.Project, user);
        }

        if (projectTree.IsMain)
        {
            // после сохранения проекта могут создаться типы для такой группы, нужно сделать сопоставление и сохранить ссылки
            var types2 = _projectService.GetTypes(projectNewId, user);
            foreach (var type in projectTree.Types)
            {
                // Types are matched by Name, and the first type on the project with that name
                // wins. Unmatched types keep NewId null.
                var t = types2.FirstOrDefault(s => s.Name == type.Type.Name);
                if (t != null)
                {
                    type.NewId = t.Id;
                }
            }

            // From here on, this node's Types list, with its new ids, is what its sprints and
            // child projects receive.
            types = projectTree.Types;
        }

        if (projectTree.Childs.FastAny())
        {
            foreach (var child in projectTree.Childs)
            {
                if (child.Statuses.FastAny())
                {
                    // Child statuses that share an OldId with an already mapped status of this
                    // node take its new id, so the child's own save skips them.
                    LinkStatuses(projectTree, child.Statuses);
                }

                if (child.Types.FastAny())
                {
                    foreach (var type in child.Types)
                    {
                        // The same OldId mapping is applied to task types. A type is passed down
                        // only when the parent's matching type already has a NewId.
                        var t = projectTree.Types.FirstOrDefault(x => x.OldId == type.OldId);
                        if (t != null)
                        {
                            if (t.NewId.HasValue)
                            {
                                type.NewId = t.NewId;
                                type.Type.Id = t.NewId.Value;
                            }
                        }
                    }
                }

                // Recurses with this project's new id as the child's ParentId.
                SaveProjectTree(child, user, userTaskId, projectNewId, types);
            }
        }

        foreach (var sprint in projectTree.Sprints)
        {
            var statuses = sprint.Statuses;
            // Sprint statuses are linked to this project's statuses before the sprint is saved, so
            // the sprint creates only its own extra statuses.
            LinkStatuses(projectTree, statuses);
            SaveSprint(sprint, user, projectNewId, userTaskId, types);
        }
    }

    /// <summary>
    /// Copies NewId from the project-level status with the same OldId into each listed status and
    /// into its Status.Id. Statuses without such a match, or whose match has no NewId yet, are left
    /// untouched.
    /// </summary>
    private static void LinkStatuses(ProjectTree projectTree, List<TaskStatus> taskStatusList)
    {
        if (taskStatusList.FastAny())
        {
            foreach (var ts in taskStatusList)
            {
                var t = projectTree.Statuses.FirstOrDefault(x => x.OldId == ts.OldId);
                if (t != null)
                {
                    if (t.NewId.HasValue)
                    {
                        ts.NewId = t.NewId;
                        ts.Status.Id = t.NewId.Value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates or reuses one sprint under the imported project, maps its statuses to sprint-level
    /// ids, then imports its tasks.
    /// </summary>
    private void SaveSprint(SprintTree sprint, User user, long? projectNewId, long userTaskId, List<TaskType> taskTypes = null)
    {
        if (sprint.Sprint == null) return;

        // The sprint is looked up by name within the new project and reused when it exists in
        // Normal state.
        var newSprint = _projectService.GetSprint(sprint.Sprint.Name, projectNewId.Value);
        if (newSprint != null && newSprint.State == ProjectState.Normal && !_whateverSave)
        {
            sprint.NewId = newSprint.Id;
        }
        else
        {
            var s = sprint.Sprint;
            s.Id = 0;
            s.ProjectId = projectNewId.Value;
            if (sprint.Statuses.FastAny())
            {
                // Only statuses not already mapped to project statuses are created with the
                // sprint.
                s.TaskStatuses = sprint.Statuses.Where(x => !x.NewId.HasValue).Select(t => t.Status).ToList();
                foreach (var status in s.TaskStatuses)
                {
                    status.Id = 0;
                }
            }

            var resultSprint = _projectService.Save(s, user);
            if (resultSprint != null)
            {
                sprint.NewId = resultSprint.Id;
            }
        }

        // Re-maps status ids by name against the statuses attached to the sprint. These are the
        // ids SaveTask writes into a task's Status.
        ReSaveTaskStatusIds(sprint.Statuses, (long)sprint.NewId!, EntityTypes.ProjectSprint, user);

        foreach (var task in sprint.Tasks)
        {
            // Every task in the sprint receives the same status and type lists, and subtasks
            // inherit them through SaveTask's recursion.
            SaveTask(task, user, projectNewId.Value, (long)sprint.NewId!, sprint.Statuses, taskTypes, userTaskId);
        }
    }

    /// <summary>
    /// Creates or reuses one task, then imports its subtasks, comments and attachments. For
    /// subtasks, parentTaskId is the new id of the parent task.
    /// </summary>
    private void SaveTask(TaskTree task, User user, long projectNewId, long sprintNewId, List<TaskStatus> taskStatuses, List<TaskType> taskTypes, long userTaskId, long? parentTaskId = null)
    {
        if (task.Task == null) return;

        var projectTask = task.Task;
        // An existing task is found by Key. If it is in Normal state, its id is reused and its
        // fields are not overwritten.
        var eTask = _projectService.GetTask(projectTask.Key, user, null, true);
        if (eTask != null && eTask.State == ProjectState.Normal && !_whateverSave)
        {
            task.NewId = eTask.Id;
        }
        else
        {
            // New tasks belong to the imported project and sprint, with the importing user as
            // author.
            projectTask.Id = 0;
            projectTask.ProjectId = projectNewId;
            projectTask.AuthorId = user.Id;
            projectTask.SprintId = sprintNewId;
            projectTask.KeepKey = true;

            // The source status id is translated through OldId. When a match exists its NewId is
            // written even if it is null; an unmatched status keeps the source value.
            var t = taskStatuses.FirstOrDefault(t => t.OldId == projectTask.Status);
            if (t != null)
            {
                projectTask.Status = t.NewId;
            }

            // The type id is translated only when the matched type has a NewId. Otherwise the
            // source type id is kept as it is.
            var tt = taskTypes.FirstOrDefault(t => t.OldId == projectTask.TypeId);
            if (tt != null)
            {
                if (tt.NewId.HasValue)
                {
                    projectTask.TypeId = tt.NewId.Value;
                }
            }

            if (parentTaskId.HasValue)
            {
                projectTask.ParentId = parentTaskId;
            }

            var saveTask = _projectService.Save(projectTask, user);

            if (saveTask != null)
            {
                task.NewId = saveTask.Id;
            }
        }

        // Without a new id nothing can hang off the task, so its subtasks, comments and
        // attachments are skipped.
        if (!task.NewId.HasValue) return;

        if (task.HasChilds)
        {
            foreach (var taskTree in task.Childs)
            {
                // Subtasks are saved before this task's comments, each with this task's new id as
                // its parent.
                SaveTask(taskTree, user, projectNewId, sprintNewId, taskStatuses, taskTypes, userTaskId, task.NewId);
            }
        }

        if (task.Activities.FastAny())
        {
            // The task's existing comment-type activities are read once and used to skip
            // activities already imported.
            var taskActivity = _projectService.Get(new ProjectTaskActivityRequest { TaskId = task.NewId.Value, User = user, Types = new List<int> { (int)ProjectTaskActivityType.Comment } });
            foreach (var activity in task.Activities)
            {
                long activityNewId;
                // Duplicate detection compares Description text only. An existing comment with the
                // same text is taken as this activity, and its id is reused.
                var a = taskActivity.FirstOrDefault(a => a.Description == activity.Description);
                if (a != null && !_whateverSave)
                {
                    activityNewId = a.Id;
                }
                else
                {
                    // The original author id is kept, unlike projects and tasks, which take the
                    // importing user. Json is stored in its string form.
                    var newActivity = _projectService.Save(new ProjectTaskActivity
                    {
                        Id = 0,
                        TaskId = task.NewId.Value,
                        ProjectId = projectNewId,
                        AuthorId = activity.AuthorId,
                        Description = activity.Description,
                        Type = activity.Type,
                        Json = activity.Json?.ToString(),
                        HasAttachments = activity.HasAttachments,
                        FileIds = activity.FileIds
                    }, user);

                    activityNewId = newActivity.Id;
                }

                // A comment's attachments are stored against the activity's id, whether the
                // activity was just created or reused.
                if (activity.HasAttachments)
                {
                    SaveFileAndAttachment(activity.Attachments, activityNewId, EntityTypes.ProjectActivity, projectNewId, user, userTaskId);
                }
            }
        }

        if (task.HasAttachments)
        {
            SaveFileAndAttachment(projectTask.Attachments, task.NewId.Value, EntityTypes.ProjectTask, projectNewId, user, userTaskId);
        }
    }

    /// <summary>
    /// Uploads each attachment file found in the extracted archive and links it to the entity, the
    /// project and the user task.
    /// </summary>
    private void SaveFileAndAttachment(List<ProjectAttachment> attachments, long entityNewId, EntityTypes entityType, long projectNewId, User user, long userTaskId)
    {
        // The entity's existing attachments are fetched once. A matching Hash skips the
        // attachment, so repeated imports do not duplicate files.
        var eAttachments = _projectAttachmentRepository.GetByEntity(new List<long> { entityNewId }, entityType);
        foreach (var attachment in attachments)
        {
            var eAttachment = eAttachments.FirstOrDefault(a => a.Hash == attachment.Hash);
            if (eAttachment != null) continue;
            // Archive files are named by the hash of the old FileId's text: FileId 42 gives the
            // name GetSha1Hash("42"). An attachment whose file is missing is skipped without
            // error.
            var fileName = Path.Combine(_rootPath, StringHelper.GetSha1Hash($"{attachment.FileId}"));
            if (File.Exists(fileName))
            {
                // The stream is disposed at the end of this block, after both saves, so
                // _fileService.Save has to consume it before returning.
                using var fileStream = File.Open(fileName, FileMode.Open);
                var fileEntity = new FileEntity
                {
                    AccessModifier = FileAccessModifier.Protected,
                    Name = attachment.Name,
                    MimeType = FileMimeType.GetMimeType(attachment.Name),
                    Size = fileStream.Length,
                    Description = attachment.Name,
                    OwnerId = user.Id
                };
                var file = _fileService.Save(new SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = fileEntity,
                    Stream = fileStream
                });
                // Links the stored file to the import's user task.
                _ = _taskRepository.AddLink(new TaskLinked
                {
                    FileId = file.Id,
                    TaskId = userTaskId,
                    UserId = user.Id
                });
                // Creates the project attachment that points at the newly stored file, under the
                // new project id.
                _ = _projectService.Save(new ProjectAttachment
                {
                    EntityId = entityNewId,
                    EntityType = entityType,
                    ProjectId = projectNewId,
                    FileId = file.Id,
                    Name = attachment.Name,
                    OwnerId = user.Id,
                    Type = attachment.Type
                }, user);
            }
        }
    }

    /// <summary>
    /// Sets each status's NewId to the id of the status with the same Name on the given project or
    /// sprint. Statuses with no such name keep their previous NewId.
    /// </summary>
    private void ReSaveTaskStatusIds(List<TaskStatus> statuses, long entityId, EntityTypes entityType, User user)
    {
        var projectStatusTypes = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest
        {
            EntityIds = new List<long> { entityId },
            EntityType = entityType
        }, user);
        foreach (var status in statuses)
        {
            var st = projectStatusTypes.FirstOrDefault(s => s.Name == status.Status.Name);
            if (st != null)
            {
                status.NewId = st.Id;
            }
        }
    }

    /// <summary>
    /// Recreates links between imported tasks using the NewId map. It relies on every task in the
    /// list already carrying its NewId.
    /// </summary>
    private void SaveLinks(List<TaskTree> tasks, User user)
    {
        var linkTasks = tasks.Where(t => t.HasLinks).ToList();
        foreach (var task in linkTasks)
        {
            // HasLinks may be set while Links is null, and such tasks are skipped.
            if (task.Task.Links == null) continue;
            if (task.NewId.HasValue)
            {
                var eLinks = _projectService.GetLinks(new List<long> { task.NewId.Value }, user);
                foreach (var link in task.Task.Links)
                {
                    // Only links that start at this task are handled here, so a link listed on
                    // both of its tasks is processed once, from its source.
                    if (link.FromId != task.OldId)
                    {
                        continue;
                    }
                    // Targets are searched in the whole imported set, so links across sprints and
                    // child projects resolve. A target outside the import is dropped.
                    var t = tasks.FirstOrDefault(t => t.OldId == link.ToId);
                    if (t == null) continue;
                    if (t.NewId.HasValue)
                    {
                        link.Id = 0;
                        // ProjectId comes from the source task model, which SaveTask set to the
                        // new project id when it created the task.
                        link.ProjectId = task.Task.ProjectId;
                        link.FromId = task.NewId.Value;
                        link.ToId = t.NewId.Value;
                        // A link with the same new FromId and ToId already on the task is not
                        // saved again.
                        var el = eLinks.FirstOrDefault(l => l.FromId == link.FromId && l.ToId == link.ToId);
                        if (el == null)
                        {
                            _projectService.SaveLink(link, user);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collects all tasks of a project tree in depth-first order: child projects first, then this
    /// project's sprints.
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

        foreach (var sprint in projectTree.Sprints)
        {
            result.AddRange(GetTasks(sprint.Tasks));
        }

        return result;
    }

    /// <summary>
    /// Flattens a task list, putting each task's subtasks before the task itself.
    /// </summary>
    private static List<TaskTree> GetTasks(List<TaskTree> tasksTree)
    {
        var result = new List<TaskTree>();
        foreach (var tasks in tasksTree)
        {
            if (tasks.HasChilds)
            {
                result.AddRange(GetTasks(tasks.Childs));
            }

            result.Add(tasks);
        }

        return result;
    }

    /// <summary>
    /// Archive shape of a project node. OldId is the source id, and NewId is the id assigned during
    /// import, filled in by SaveProjectTree.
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

        /// <summary>
        /// All lists start empty, so arrays missing from the JSON read as empty lists.
        /// </summary>
        [JsonConstructor]
        internal ProjectTree()
        {
            Sprints = new List<SprintTree>();
            Childs = new List<ProjectTree>();
            Types = new List<TaskType>();
            Statuses = new List<TaskStatus>();
        }
    }

    internal sealed class SprintTree
    {
        public long OldId { get; set; }
        public long? NewId { get; set; }
        public SprintModel Sprint { get; set; }
        public List<TaskTree> Tasks { get; set; }
        public List<TaskStatus> Statuses { get; set; }

        [JsonConstructor]
        internal SprintTree()
        {
            Tasks = new List<TaskTree>();
            Statuses = new List<TaskStatus>();
        }
    }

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

        [JsonConstructor]
        internal TaskTree()
        {
            Activities = new List<ProjectTaskActivityModel>();
            Childs = new List<TaskTree>();
        }
    }

    /// <summary>
    /// Pairs a source task type with the id it received on import. OldId is matched against a
    /// task's TypeId.
    /// </summary>
    internal sealed class TaskType
    {
        public long OldId { get; set; }
        public long? NewId { get; set; }
        public ProjectTaskType Type { get; set; }
    }

    /// <summary>
    /// Pairs a source status with its imported id. OldId is matched against a task's Status value.
    /// </summary>
    internal sealed class TaskStatus
    {
        public long OldId { get; set; }
        public long? NewId { get; set; }
        public ProjectStatusType Status { get; set; }
    }

    internal sealed class FileAttachment
    {
        public long FileId { get; set; }
        public string FileName { get; set; }
    }
}
