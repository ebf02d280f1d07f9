/*
 * Exports one project and all of its descendant projects as a zipped JSON tree, driven by an
 * export-project message. Handle marks the user task InProgress and creates a fresh temp folder,
 * whose path is stored in _rootPath. It fetches tasks and links for the whole subtree and builds
 * nested ProjectTree, SprintTree and TaskTree objects through GetProjectTree and GetSprintTree.
 * While the tree is built, attachment files are copied into the same folder, and the tree is then
 * written there as data.json. ZipDir archives the folder, stores the archive through the file
 * service, links it to the user task and publishes a metrics message. Every tree node pairs its
 * source OldId with a nullable NewId.
 */
using System.IO.Compression;
using System.Text.Json;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Processing.Services.TasksExport.Helpers.Impl.Projects;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Processing.Handlers.Projects
{
    public sealed class ExportProjectTaskToJsonMessageHandler : IMessageHandler<ExportProjectMessage>
    {
        private readonly ITaskRepository _taskRepository;
        private readonly IProjectService _projectService;
        private readonly IFileService _fileService;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IUserService _userService;
        private readonly ILogger _logger;
        private readonly ISingleRmqBus _singleRmqBus;
        /// <summary>
        /// Working folder for the message being handled; Handle sets it before anything else runs,
        /// and SaveFileByAttachments and ZipDir read it, so neither may be called outside a Handle
        /// call.
        /// </summary>
        private string _rootPath;
        public ExportProjectTaskToJsonMessageHandler(
            ITaskRepository taskRepository,
            IProjectService projectService,
            IFileService fileService,
            IUserSettingsService userSettingsService,
            IUserService userService,
            ILogger<ExportProjectTaskToJsonMessageHandler> logger,
            ISingleRmqBus  singleRmqBus)
        {
            _taskRepository = taskRepository;
            _projectService = projectService;
            _fileService = fileService;
            _userSettingsService = userSettingsService;
            _userService = userService;
            _logger = logger;
            _singleRmqBus = singleRmqBus;
        }

        public void Handle(ExportProjectMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            
            var task = message.Task;
            // The InProgress status is saved before the try block, so a failure here propagates
            // without the task being switched to Error.
            task.Status = UserTaskStatus.InProgress;
            _taskRepository.Save(task);

            // A GUID-named subfolder of the temp directory keeps each export's files apart; the
            // folder exists before the try, so the finally block always has something to delete.
            var workRootGuid = Guid.NewGuid().ToString();
            var tempDir = TempFileHelpers.GetTempDir();
            _rootPath = Path.Combine(tempDir, workRootGuid);
            
            Directory.CreateDirectory(_rootPath);
            try
            {
                var user = _userService.Get(task.OwnerId);
                var timeZone = _userSettingsService.GetTimeZone(user);
                var request = message.Request;
                // Descriptions are always included in the export, whatever the incoming request
                // asked for.
                request.IncludeDescription = true;
                // Only the first requested id is the export root; an empty ProjectIds list passes
                // 0 to GetProject.
                var project = _projectService.GetProject(user, request.ProjectIds.FirstOrDefault());

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Begin ExportProject {ProjectId} to {TaskId}", 
                        project.Id, task.Id);
                }
                
                // The request ids are replaced with the root plus every descendant, e.g. root 5
                // with child 7 whose child is 9 gives [5, 7, 9], so one GetAsync call returns the
                // tasks of the whole subtree.
                var ids = new List<long>{project.Id};
                GetProjectIds(ref ids, project); 
                request.ProjectIds = ids;

                // .Result waits synchronously, so a failure surfaces here wrapped in an
                // AggregateException and reaches the catch below.
                var tasks = _projectService.GetAsync(request).Result;
                // Links are fetched once for all tasks and later filtered per task in
                // GetSprintTree instead of being queried task by task.
                var taskLinks = _projectService.GetLinks(tasks.Select(t => t.Id).ToList(), user);
                var tree = GetProjectTree(project, tasks, taskLinks, user);
                // GetProjectTree has already cleared Sprints, Children and Parent on every project
                // model, so the hierarchy is serialized only through the tree's own Childs and
                // Sprints lists.
                var json = JsonSerializer.Serialize(tree);
                
                File.WriteAllText(Path.Combine(_rootPath, "data.json"), json);
                
                // The archive name is the project name plus the UTC time in the sortable "s"
                // format (yyyy-MM-ddTHH:mm:ss).
                var fileName = $"{project.Name}_{DateTime.UtcNow:s}.export";
                ZipDir(user, task, fileName);
                
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("End ExportProject {ProjectId} to {TaskId}", 
                        project.Id, task.Id);
                }
                // Completed is saved only after the archive has been stored and linked to the
                // task.
                task.Status = UserTaskStatus.Completed;
                _taskRepository.Save(task);
            }
            catch (Exception)
            {
                // Error is saved before rethrowing, so the task record reflects the failure and
                // the message pipeline still sees the exception.
                task.Status = UserTaskStatus.Error;
                _taskRepository.Save(task);
                throw;
            }
            finally
            {
                // The recursive delete removes data.json and the attachment copies; the zip sits
                // beside the folder, not inside it, so ZipDir removes it separately.
                Directory.Delete(_rootPath, true);
            }
        }

        /// <summary>
        /// Builds one project node and recurses into child projects; ts carries the statuses
        /// inherited from the parent. The root (no Parent) loads its task types and its own
        /// statuses and is marked IsMain. A child keeps the inherited statuses unless its Flags
        /// equal UseTemplateStatuses, in which case it loads its own. When statuses stay null, the
        /// node keeps the empty list from the constructor.
        /// </summary>
        private ProjectTree GetProjectTree(ProjectModel project, 
                                            List<ProjectTaskModel> tasks, 
                                            List<ProjectTaskLink> taskLinks, 
                                            User user,
                                            List<ProjectStatusType> ts = null)
        {
            var statuses = ts;

            var tree = new ProjectTree();
            tree.OldId = project.Id;
            tree.Project = project;

            if (project.Parent == null)
            {
                var types = _projectService.GetTypes(project.Id, user);
                tree.Types = types.Select(t => new TaskType
                {
                    OldId = t.Id,
                    Type = t
                }).ToList(); 
                
                statuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest()
                {
                    EntityIds = new List<long>() {project.Id},
                    EntityType = EntityTypes.Project
                }, user);
                tree.IsMain = true;
            }

            // Flags is compared by equality, so only a value exactly equal to UseTemplateStatuses
            // loads per-project statuses.
            if (project.Flags == ProjectFlags.UseTemplateStatuses)
            {
                statuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest()
                {
                    EntityIds = new List<long>() {project.Id},
                    EntityType = EntityTypes.Project
                }, user);
            }

            if (statuses != null)
            {
                tree.Statuses = statuses.Select(s => new TaskStatus
                {
                    OldId = s.Id,
                    Status = s
                }).ToList();
            }

            if (project.Children.FastAny())
            {
                var childTree = new List<ProjectTree>();
                // Each child receives this project's resolved statuses, so an override applies to
                // its whole subtree unless a descendant overrides again.
                foreach (var child in project.Children)
                {
                    var item = GetProjectTree(child, tasks, taskLinks, user, statuses);
                    childTree.Add(item);
                }

                tree.Childs = childTree;
            }

            if (project.Sprints != null)
            {
                var sprintsTree = new List<SprintTree>();
                foreach (var sprint in project.Sprints)
                {
                    // Sprints get this project's statuses and may override them with their own
                    // flag.
                    var sprintTree = GetSprintTree(sprint, tasks, taskLinks, user, statuses);
                    sprintsTree.Add(sprintTree);
                }

                tree.Sprints = sprintsTree;
            }

            // These links are cleared only after the loops above have read Children and Sprints.
            // This mutates the shared project models, so callers see them emptied afterwards.
            project.Sprints = null;
            project.Children = null;
            project.Parent = null;
            
            return tree;
        }

        /// <summary>
        /// Builds one sprint node with its tasks, their activities and attachment files. Only tasks
        /// whose ProjectId and SprintId both match go here, so a task whose SprintId matches no
        /// sprint of its project appears nowhere in the tree.
        /// </summary>
        private SprintTree GetSprintTree(SprintModel sprint, 
                                        List<ProjectTaskModel> tasks, 
                                        List<ProjectTaskLink> taskLinks, 
                                        User user,
                                        List<ProjectStatusType> TaskStatuses)
        {
            var statuses = TaskStatuses;
            
            var tree = new SprintTree();
            tree.OldId = sprint.Id;
            tree.Sprint = sprint;

            // A sprint with the template-statuses flag replaces the inherited statuses with its
            // own.
            if (sprint.Flags == ProjectFlags.UseTemplateStatuses)
            {
                statuses = _projectService.GetStatusTypes(new ProjectEntityStatusesRequest()
                {
                    EntityIds = new List<long>() {sprint.Id},
                    EntityType = EntityTypes.Sprint
                }, user);
            }
            
            tree.Statuses = statuses.Select(s => new TaskStatus
            {
                OldId = s.Id,
                Status = s
            }).ToList();
            
            var sTasks = tasks.Where(t => t.ProjectId == sprint.ProjectId && t.SprintId == sprint.Id).ToList();
            if (sTasks.FastAny())
            {
                List<TaskTree> taskTrees = new List<TaskTree>();
                foreach (var task in sTasks)
                {
                    // Attachments are loaded and copied into the working folder only when the
                    // task's flag says it has any.
                    if (task.HasAttachments)
                    {
                        task.Attachments = _projectService.GetAttachments(task.Id, 
                            EntityTypes.ProjectTask, user);
                        SaveFileByAttachments(task.Attachments, user);
                    }

                    if (task.HasLinks)
                    {
                        // Only outgoing links (FromId equal to this task) are attached, taken from
                        // the list prefetched in Handle.
                        task.Links = taskLinks.Where(l => l.FromId == task.Id).ToList();
                    }

                    var taskActivities = _projectService.Get(new ProjectTaskActivityRequest()
                    {
                        TaskId = task.Id,
                        Types = new List<int>()
                        {
                            1
                        },
                        User = user
                    }).ToList();

                    // Activity attachments are copied into the same folder as task attachments,
                    // using the same hashed naming.
                    foreach (var activity in taskActivities)
                    {
                        if (activity.HasAttachments)
                        {
                            activity.Attachments = _projectService.GetAttachments(activity.Id,
                                EntityTypes.TaskActivity, user);
                            SaveFileByAttachments(activity.Attachments, user);
                        }
                    }

                    // ParentId is copied here, before the root entries' Task.ParentId is cleared
                    // below, so TaskTree.ParentId keeps the original parent.
                    var taskTree = new TaskTree()
                    {
                        OldId = task.Id,
                        Task = task,
                        ParentId = task.ParentId,
                        HasChilds = task.HasChildren,
                        HasAttachments = task.HasAttachments,
                        HasLinks = task.HasLinks,
                        Activities = taskActivities
                    };

                    taskTrees.Add(taskTree);
                }

                // Children are attached only from this sprint's list; a child task in another
                // sprint is not nested here. The same TaskTree objects are reachable both through
                // Childs and through the list.
                foreach (var task in taskTrees)
                {
                    if (task.HasChilds)
                    {
                        var childs = taskTrees.Where(t => t.ParentId == task.OldId).ToList();
                        task.Childs = childs;
                    }
                }

                // Only top-level tasks and tasks whose parent is not in this sprint go into the
                // sprint; nested ones are reachable through Childs. The latter are exported as
                // root tasks, so the import does not look for a parent it never saves.
                tree.Tasks = taskTrees.Where(t => t.ParentId == null || taskTrees.All(p => p.OldId != t.ParentId)).ToList();
                // For A (no parent), B (parent A) and C (parent outside the sprint), Tasks is [A,
                // C] and B sits under A.Childs. Only the Task models of root entries are cleared,
                // so nested tasks keep their ParentId.
                tree.Tasks.ForEach(t => t.Task.ParentId = null);
            }
            
            return tree;
        }
        
        /// <summary>
        /// Depth-first pre-order walk, e.g. children 7 and 8 where 7 has child 9 append 7, 9, 8;
        /// the root id itself is added by the caller.
        /// </summary>
        private static void GetProjectIds(ref List<long> ids, ProjectModel project)
        {
            foreach (var child in project.Children)
            {
                ids.Add(child.Id);
                if (child.Children.FastAny())
                {
                    GetProjectIds(ref ids, child);
                }
            }
        }

        /// <summary>
        /// Copies each attachment into the working folder under the SHA-1 hash of the file id's
        /// decimal text. Any failure is logged with the attachment name and the loop moves on, so a
        /// missing file does not fail the export.
        /// </summary>
        private void SaveFileByAttachments(List<ProjectAttachment> attachments, User user)
        {
            foreach (var attachment in attachments)
            {
                try
                {
                    var stream = _fileService.GetStream(attachment.FileId);

                    // CreateNew throws if that hash name already exists, e.g. the same FileId
                    // attached twice; the second copy is then logged as an error and the first one
                    // stays.
                    using (var writer = new FileStream(Path.Combine(_rootPath, StringHelper.GetSha1Hash($"{attachment.FileId}")), FileMode.CreateNew))
                    {
                        // A null stream still leaves an empty file under the hashed name.
                        if (stream != null)
                        {
                            stream.CopyTo(writer);
                            // Flush(true) pushes the data through to disk before the folder is
                            // zipped.
                            writer.Flush(true);
                        }
                        writer.Close();
                    }
                }
                catch
                {
                    _logger.LogError("Not save file in root path '{AttachmentName}'", attachment.Name);
                }
            }
        }

        private void ZipDir(User user, UserTask messageTask, string fileName)
        {
            // The archive path is the folder path plus ".zip", so the archive is created outside
            // the folder it packs.
            var archiveFileName = _rootPath + ".zip";
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start zip directory {RootPath} to {ArchiveFileName}", 
                    _rootPath, archiveFileName);
            }
            
            // Entries are placed at the archive root, without the GUID folder name, because the
            // base directory is not included.
            ZipFile.CreateFromDirectory(_rootPath, archiveFileName);

            using (var stream = new FileStream(archiveFileName, FileMode.Open))
            {
                // The file is owned by the user resolved from task.OwnerId, while the task link
                // below uses messageTask.UserId.
                var fileEntity = new FileEntity
                {
                    AccessModifier = 1,
                    MimeType = "application/zip",
                    Name = fileName,
                    Size = stream.Length,
                    OwnerId = user.Id
                };

                var file = _fileService.Save(
                    new SaveFileServiceRequest
                    {
                        SkipSaveLocalStorage = true,
                        Item = fileEntity,
                        Stream = stream
                    });
                _taskRepository.AddLink(new TaskLinked
                {
                    FileId = file.Id,
                    TaskId = messageTask.Id,
                    UserId = messageTask.UserId
                });
            }
            // The metrics message is published only after the archive has been saved and its
            // stream closed.
            _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage()
            {
                UserId = user.Id
            });

            // The local archive is removed once it is stored; the working folder itself is deleted
            // by Handle's finally block.
            if (File.Exists(archiveFileName))
            {
                File.Delete(archiveFileName);
            }
        }
    }
    
    /// <summary>
    /// Serialized project node; the export leaves NewId null.
    /// </summary>
    public class ProjectTree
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
        /// The lists start empty, so properties that are never assigned serialize as [] instead of
        /// null.
        /// </summary>
        public ProjectTree()
        {
            Sprints = new List<SprintTree>();
            Childs = new List<ProjectTree>();
            Types = new List<TaskType>();
            Statuses = new List<TaskStatus>();
        }
    }

    public class SprintTree
    {
        public long OldId { get; set; }
        public long? NewId { get; set; }
        public SprintModel Sprint { get; set; }
        public List<TaskTree> Tasks { get; set; }
        public List<TaskStatus> Statuses { get; set; }
        
        public SprintTree()
        {
            Tasks = new List<TaskTree>();
            Statuses = new List<TaskStatus>();
        }
    }

    /// <summary>
    /// Serialized task node; Childs stays empty unless HasChilds is set and matching tasks exist in
    /// the same sprint.
    /// </summary>
    public class TaskTree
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

        public TaskTree()
        {
            Activities = new List<ProjectTaskActivityModel>();
            Childs = new List<TaskTree>();
        }
    }

    public class TaskType
    {
        public long OldId { get; set; }
        public long? NewId { get; set; }
        public ProjectTaskType Type { get; set; }
    }

    public class TaskStatus
    {
        public long OldId { get; set; }
        public long? NewId { get; set; }
        public ProjectStatusType Status { get; set; }
    }

    public class FileAttachment
    {
        public long FileId { get; set; }
        public string FileName { get; set; }
    }
}
