/*
 * Handles a message that exports project tasks as a document. It marks the user task InProgress,
 * asks the project export service for the rendered output, stores that stream as a file and links
 * it to the user task. It then publishes a metrics message for the task's user and saves the
 * Completed status. On any failure it saves Error and rethrows. Most of the constructor's
 * repository and view-service dependencies are only passed into a ProjectTaskExportFieldHelper
 * built here.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Settings;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Messages;
using Storage.Server.Dal.Projects;
using Storage.Server.Processing.Services.TasksExport.Helpers.Impl;
using Storage.Server.Services.Documents;
using Storage.Server.Services.GenericViews;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Users;
using Storage.Server.Services.CustomViews;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Processing.Handlers.Projects
{
    public sealed class ExportProjectTaskToPdfMessageHandler : IMessageHandler<ExportProjectTaskToPdfMessage>
    {
        private readonly ITaskRepository _taskRepository;
        private readonly IProjectService _projectService;
        private readonly IFileService _fileService;
        private readonly IUserSettingsService _userSettingsService;
        private readonly IUserService _userService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProjectTaskExportFieldHelper _projectTaskExportFieldHelper;
        private readonly IDocumentService _documentService;
        
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IProjectExportService _projectExportService;
        private readonly IConvertFileService _convertFileService;
        private readonly ISingleRmqBus _singleRmqBus;

        public ExportProjectTaskToPdfMessageHandler(
            ITaskRepository taskRepository,
            IProjectService projectService,
            IProjectRepository projectRepository,
            IProjectTaskRepository projectTaskRepository,
            IProjectSprintRepository projectSprintRepository,
            IFileService fileService,
            IUserSettingsService userSettingsService,
            IUserService userService,
            IMessageSettingsService messageSettingsService,
            IMessageSettingsRepository messageSettingsRepository,
            IDocumentService documentService,
            ILinkItemRepository linkItemRepository,
            IProjectExportService projectExportService,
            IConvertFileService convertFileService,
            IGenericViewService genericViewService,
            ICustomViewService customViewService,
            IProjectTaskAttributeRepository projectTaskAttributeRepository,
            IProjectLabelRepository projectLabelRepository,
            ISingleRmqBus  singleRmqBus)
        {
            _taskRepository = taskRepository;
            _projectService = projectService;
            _fileService = fileService;
            _userSettingsService = userSettingsService;
            _userService = userService;
            _messageSettingsService = messageSettingsService;
            _documentService = documentService;
            
            
            _linkItemRepository = linkItemRepository;
            _projectExportService = projectExportService;
            _convertFileService = convertFileService;
            _singleRmqBus = singleRmqBus;
            // The field helper is constructed directly from the injected repositories and services
            // instead of being injected itself.
            _projectTaskExportFieldHelper = new ProjectTaskExportFieldHelper(
                projectTaskRepository,
                projectSprintRepository,
                userService, 
                projectRepository, 
                messageSettingsRepository, 
                genericViewService,
                projectTaskAttributeRepository, customViewService, projectLabelRepository);
        }

        public void Handle(ExportProjectTaskToPdfMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            
            var messageTask = message.Task;
            // InProgress is saved before the try, so a failure here propagates without the task
            // being marked Error.
            messageTask.Status = UserTaskStatus.InProgress;
            _taskRepository.Save(messageTask);

            try
            {
                // The export service receives the whole message and returns the name, output type
                // and content stream.
                var export = _projectExportService.ExportPdf(message);
                var name = export.Name;
                var outStream = export.Stream;

                // The using block disposes the export stream once it has been saved, even if
                // saving throws.
                using (outStream)
                {

                    var outputExtension = export.OutputType;
                    // The extension comes from the export's OutputType, e.g. name "Report" with
                    // OutputType "docx" gives "Report.docx", and the MIME type is looked up from
                    // that file name.
                    var fileName = $"{name}.{outputExtension}";
                    var mimeType = FileMimeType.GetMimeType(fileName);

                    var fileEntity = new FileEntity
                    {
                        AccessModifier = 2,
                        Name = fileName,
                        MimeType = mimeType,
                        Size = outStream.Length,
                        OwnerId = message.Task.UserId
                    };

                    var file = _fileService.Save(
                        new SaveFileServiceRequest
                        {
                            SkipSaveLocalStorage = true,
                            Item = fileEntity,
                            Stream = outStream
                        });

                    // Linking the stored file to the user task attaches the export result to that
                    // task.
                    _taskRepository.AddLink(new TaskLinked
                    {
                        FileId = file.Id,
                        TaskId = message.Task.Id,
                        UserId = message.Task.UserId
                    });
                }
                // If publishing throws, the catch marks the task Error even though the file is
                // already stored and linked.
                _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage()
                {
                    UserId = message.Task.UserId
                });
                messageTask.Status = UserTaskStatus.Completed;
                _taskRepository.Save(messageTask);
            }
            catch (Exception)
            {
                // Error is saved before rethrowing, so the failure is visible on the task record
                // and still reaches the message pipeline.
                messageTask.Status = UserTaskStatus.Error;
                _taskRepository.Save(messageTask);
                
                throw;
            }
        }
    }
}
