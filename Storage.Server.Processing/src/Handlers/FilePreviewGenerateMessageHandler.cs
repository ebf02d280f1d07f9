/*
 * Builds a JPEG preview for a stored file and saves it as a new file owned by the original file's
 * owner. When an attachment id is given, the preview is also set on that project attachment.
 * Handle saves the task as InProccess, runs Process, then saves OnDone. An exception is logged and
 * saved as Fail, and it is not rethrown. Missing data inside Process only logs and returns, so the
 * task still ends OnDone.
 */
using Microsoft.Extensions.Logging;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Files;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Users;
using System;
using Storage.Server.Common;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Processing.Handlers
{
    [MessageRealization("FilePreviewGenerate", "Создает превьюху для файла")]
    public sealed class FilePreviewGenerateMessageHandler : IMessageHandler<FilePreviewGenerateMessage>
    {
        private readonly IFilePreviewService _filePreviewService;
        private readonly IFileService _fileService;
        private readonly IProjectAttachmentRepository _projectAttachmentRepository;
        private readonly IUserService _userService;
        private readonly ITaskRepository _taskRepository;
        private readonly IMessageSettingsService _messageSettingsService;

        private readonly ILogger _logger;

        public FilePreviewGenerateMessageHandler(
            IFileService fileService,
            IFilePreviewService filePreviewService,
            IProjectAttachmentRepository projectAttachmentRepository,
            IUserService userService,
            ITaskRepository taskRepository,
            IMessageSettingsService messageSettingsService,
            ILoggerFactory loggerFactory
            )
        {
            _fileService = fileService;
            _filePreviewService = filePreviewService;
            _projectAttachmentRepository = projectAttachmentRepository;
            _userService = userService;
            _taskRepository = taskRepository;
            _messageSettingsService = messageSettingsService;
            _logger = loggerFactory.CreateLogger<FilePreviewGenerateMessageHandler>();
        }

        public void Handle(FilePreviewGenerateMessage message)
        {
            _logger.LogInformation($"Creating preview for fileId={message.OriginalFileId}");
            var task = message.Task;
            task.Status = UserTaskStatus.InProccess;
            _taskRepository.Save(task);
            try
            {
                Process(message);
                task.Status = UserTaskStatus.OnDone;
                _taskRepository.Save(task);
            }
            catch (Exception e)
            {
                _logger.LogError("Error during file preview generating: " + e.Message, e);
                task.Status = UserTaskStatus.Fail;
                _taskRepository.Save(task);
            }
        }

        private void Process(FilePreviewGenerateMessage message)
        {
            // Get returns a tuple: both items go to the preview service, and the second item
            // carries the file's metadata.
            var r = _fileService.Get(message.OriginalFileId);
            if (r == null)
            {
                _logger.LogError($"Cannot find file with id={message.OriginalFileId}");
                return;
            }

            var imageStream = _filePreviewService.CreateFilePreview(r.Item1, r.Item2);
            if (imageStream == null)
            {
                _logger.LogError($"Cannot create preview for file with id={message.OriginalFileId}");
                return;
            }

            // The preview is saved on behalf of the original file's owner.
            var u = _userService.Get(r.Item2.OwnerId);

            // The original entity is reused as the preview's record. Its Id is reset to 0,
            // ExternalId is cleared, the mime type is forced to image/jpeg and the name is
            // prefixed, so "plan.pdf" becomes "preview_plan.pdf".
            r.Item2.Id = 0;
            r.Item2.ExternalId = string.Empty;
            r.Item2.MimeType = "image/jpeg";
            r.Item2.Name = "preview_" + r.Item2.Name;
            var saveFileRequest = new SaveFileServiceRequest
            {
                Stream = imageStream,
                Item = r.Item2,
                User = u,
                
            };
            var fileEntity =
                _fileService.Save(saveFileRequest);
            // The preview stream is disposed right after Save returns, before the result is
            // checked.
            imageStream.Dispose();

            // A null result or an Id below 1 counts as not created, and no attachment is updated.
            if (fileEntity == null || fileEntity.Id < 1)
            {
                _logger.LogError($"PreviewId for fileId={message.OriginalFileId} is not created");
                return;
            }

            // Without an attachment id, the preview is saved but not linked to anything.
            if (message.AttachmentId != null)
            {
                var attachment = _projectAttachmentRepository.Get(message.AttachmentId.Value);

                if (attachment == null)
                {
                    _logger.LogError($"Cannot find attachment with id={message.AttachmentId.Value}");
                    return;
                }

                _projectAttachmentRepository.UpdatePreviewField(attachment.Id, fileEntity.Id);
            }

            _logger.LogInformation($"Created previewId={fileEntity.Id} for fileId={message.OriginalFileId}");
        }
    }
}
