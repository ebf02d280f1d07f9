/*
 * Runs a queued request to export a project task as a PDF, and reports progress on the user task
 * carried by the message. Handle marks that task Running and passes the message to the project
 * export service to render it. It saves the returned stream as a private file owned by the task's
 * user, links the file to the task, publishes a metrics message, and marks the task Complete. Any
 * exception marks the task Error and is rethrown. The tree classes pair each source OldId with a
 * nullable NewId for projects, sprints, tasks, types and statuses.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.GenericViews;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;
using ProjectType = Storage.Server.Contracts.Projects.ProjectType;
using ProjectStatusType = Storage.Server.Contracts.Projects.ProjectStatusType;
using ProjectTaskType = Storage.Server.Contracts.Projects.ProjectTaskType;
using UserTasks = Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Processing.Handlers.Projects
{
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

        public List<ProjectLabelEntity> Labels { get; set; }

        public List<ProjectAttributeLink> Attributes { get; set; }

        public List<ProjectFlexibleTableLink> FlexibleTables { get; set; }

        /// <summary>
        /// Only Sprints, Childs, Types and Statuses start as empty lists; Labels, Attributes and
        /// FlexibleTables stay null until assigned.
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

        public List<long> LabelIds { get; set; }

        /// <summary>
        /// Activities and Childs start empty, but LabelIds stays null until assigned.
        /// </summary>
        public TaskTree()
        {
            Activities = new List<ProjectTaskActivityModel>();
            Childs = new List<TaskTree>();
        }
    }

    /// <summary>
    /// Groups labels by project id and label ids by task id, so lookups need no repository calls.
    /// </summary>
    internal sealed class ExportData
    {
        public ILookup<long, ProjectLabelEntity> Labels { get; init; }

        public ILookup<long, long> TaskLabels { get; init; }

        /// <summary>
        /// The ILookup indexer returns an empty sequence for a missing key, so an unknown project
        /// id gives an empty list instead of throwing.
        /// </summary>
        public List<ProjectLabelEntity> GetLabels(long projectId)
        {
            return Labels[projectId].ToList();
        }

        /// <summary>
        /// Distinct drops repeated ids; a task whose lookup holds 3, 3 and 5 yields [3, 5].
        /// </summary>
        public List<long> GetTaskLabelIds(long taskId)
        {
            return TaskLabels[taskId].Distinct().ToList();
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

    public sealed class ExportProjectTaskToPdfMessageHandler : IMessageHandler<ExportProjectTaskToPdfMessage>
    {
        private readonly UserTasks.ITaskRepository _taskRepository;
        private readonly IProjectService _projectService;
        private readonly IFileService _fileService;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IUserService _userService;
        private readonly IProjectTaskExportFieldHelper _projectTaskExportFieldHelper;
        private readonly IDocumentService _documentService;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IProjectExportService _projectExportService;
        private readonly IConvertFileService _convertFileService;
        private readonly ISingleRmqBus _singleRmqBus;

        /// <summary>
        /// Several repositories are taken here only to build the field helper below.
        /// </summary>
        public ExportProjectTaskToPdfMessageHandler(UserTasks.ITaskRepository taskRepository, IProjectService projectService, IProjectRepository projectRepository, IProjectTaskRepository projectTaskRepository, IProjectSprintRepository projectSprintRepository, IFileService fileService, IUserSettingsService userSettingsService, IUserService userService, IMessageSettingsService messageSettingsService, IDocumentService documentService, ILinkItemRepository linkItemRepository, IProjectExportService projectExportService, IConvertFileService convertFileService,
            IGenericViewService genericViewService, Storage.Server.Services.CustomViews.ICustomViewService customViewService, IProjectTaskAttributeRepository projectTaskAttributeRepository, IProjectLabelRepository projectLabelRepository, ISingleRmqBus singleRmqBus)
        {
            _taskRepository = taskRepository;
            _projectService = projectService;
            _fileService = fileService;
            _userSettingsService = userSettingsService;
            _userService = userService;
            _documentService = documentService;
            _linkItemRepository = linkItemRepository;
            _projectExportService = projectExportService;
            _convertFileService = convertFileService;
            _singleRmqBus = singleRmqBus;
            // The helper is built directly from the injected repositories and services instead of
            // being injected itself.
            _projectTaskExportFieldHelper = new Services.TasksExport.Helpers.Impl.ProjectTaskExportFieldHelper(projectTaskRepository, projectSprintRepository, userService, projectRepository, messageSettingsService, genericViewService, projectTaskAttributeRepository, customViewService, projectLabelRepository);
        }

        public void Handle(ExportProjectTaskToPdfMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            var task = message.Task;
            // Running is saved before the export starts, so the task's state is stored while the
            // export runs.
            task.Status = UserTasks.UserTaskStatus.Running;
            _taskRepository.Save(task);

            try
            {
                // The export service renders the PDF from the message and returns a name, an
                // output type and an open stream.
                var result = _projectExportService.ExportPdf(message);
                var name = result.Name;
                var outStream = result.Stream;

                // The using block disposes the export stream once the file is saved and linked,
                // even if saving throws.
                using (outStream)
                {
                    // For example, a result named Report with output type pdf gives Report.pdf,
                    // and the MIME type is looked up from that full name.
                    var fileName = name + "." + result.OutputType;
                    var mimeType = FileMimeType.GetMimeType(fileName);
                    // Size comes from the stream's Length, so the export stream must support it.
                    // The file is private and owned by the task's user.
                    var fileEntity = new FileEntity { AccessModifier = (int)FileAccessModifier.Private, Name = fileName, MimeType = mimeType, Size = outStream.Length, OwnerId = message.Task.UserId };
                    // The file is saved on behalf of the task's user, loaded by id, and local
                    // storage is skipped for this save.
                    var link = _fileService.Save(new SaveFileServiceRequest { SkipSaveLocalStorage = true, Item = fileEntity, Stream = outStream, User = _userService.Get(message.Task.UserId, false) });
                    // Linking the saved file to the task ties the exported document to the task
                    // record for its user.
                    _taskRepository.AddLink(new UserTasks.TaskLinked
                    {
                        FileId = link.Id,
                        TaskId = message.Task.Id,
                        UserId = message.Task.UserId
                    });
                }

                // The metrics message is published only after the file has been saved and linked.
                // A failure earlier skips it.
                _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage { UserId = message.Task.UserId });

                // Complete is saved last, so a task marked Complete already has its file linked.
                task.Status = UserTasks.UserTaskStatus.Complete;
                _taskRepository.Save(task);
            }
            catch (Exception)
            {
                // Error is saved before the exception is rethrown with throw, which keeps the
                // original stack trace. If this save itself throws, its exception replaces the
                // original one.
                task.Status = UserTasks.UserTaskStatus.Error;
                _taskRepository.Save(task);
                throw;
            }
        }
    }
}
