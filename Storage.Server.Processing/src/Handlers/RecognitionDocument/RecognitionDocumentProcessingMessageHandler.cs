/*
 * Turns a finished document-recognition task into a stored file and, where rights and quota allow,
 * a document in the user's target directory. Handle reads the task's JSON payload and moves the
 * task from ResultPending to SavingResult, saving it at once. It then downloads the result stream,
 * checks the user and their quota, and saves the stream as a file. Finally it either attaches that
 * file to the target directory as a document, or only links the file to the task with a warning.
 * The task record is the shared state: it is saved after the stage change, at the end, and once
 * more with Error status when anything throws.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages.RecognitionDocument;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.UserTasks.RecognitionDocument;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.RecognitionDocument;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.RecognitionDocument
{
    /// <summary>
    /// Обработчик результата распознавания документа
    /// </summary>
    public sealed class RecognitionDocumentProcessingMessageHandler : IMessageHandler<RecognitionDocumentProcessingMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IRecognitionDocumentService _recognitionDocumentService;
        private readonly IUserActionService _actionService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IUserService _userService;
        private readonly IFileTypeDetector _fileTypeDetector;
        private readonly ILogger _logger;
        private readonly ISingleRmqBus _singleRmqBus;

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="fileService"></param>
        /// <param name="directoryService"></param>
        /// <param name="documentService"></param>
        /// <param name="taskRepository"></param>
        /// <param name="documentDirectoryRepository"></param>
        /// <param name="recognitionDocumentService"></param>
        /// <param name="actionService"></param>
        /// <param name="userQuotaService"></param>
        /// <param name="fileTypeDetector"></param>
        /// <param name="userService"></param>
        /// <param name="logger"></param>
        /// <param name="singleRmqBus"></param>
        public RecognitionDocumentProcessingMessageHandler(ISettings settings, IFileService fileService, IDirectoryService directoryService, IDocumentService documentService,
            ITaskRepository taskRepository, IDocumentDirectoryRepository documentDirectoryRepository, IRecognitionDocumentService recognitionDocumentService,
            IUserActionService actionService, IUserQuotaService userQuotaService, IFileTypeDetector fileTypeDetector, IUserService userService, ILogger<UnarchivingFileMessageHandler> logger,
            ISingleRmqBus singleRmqBus)
        {
            _settings = settings;
            _fileService = fileService;
            _directoryService = directoryService;
            _documentService = documentService;
            _taskRepository = taskRepository;
            _documentDirectoryRepository = documentDirectoryRepository;
            _recognitionDocumentService = recognitionDocumentService;
            _actionService = actionService;
            _userQuotaService = userQuotaService;
            _fileTypeDetector = fileTypeDetector;
            _userService = userService;
            _logger = logger;
            _singleRmqBus = singleRmqBus;
        }

        /// <summary>
        /// Handle
        /// </summary>
        /// <param name="message"></param>
        public void Handle(RecognitionDocumentProcessingMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            var logMessageId = Guid.NewGuid().ToString();
            // Taken before the try block so the catch block can record the failure on this same
            // task object.
            var task = message.Task;

            try
            {
                // A missing payload goes through the catch block like every other failure: the
                // task is saved as Error and the exception is rethrown.
                if (task.Json == null)
                    throw new InvalidOperationException("Not enough data to get a recognition result");

                var data = JsonConvert.DeserializeObject<RecognitionDocumentTaskData>(task.Json)
                    ?? throw new InvalidOperationException("Cannot get data of a recognition result");

                if (string.IsNullOrEmpty(data.ResultFile))
                    throw new InvalidOperationException("Cannot get a link of a recognition result");

                // Only a task waiting in ResultPending is processed. One in any other stage, for
                // example one already moved to SavingResult by an earlier run, is logged and left
                // untouched.
                if (data.RecognitionStage != RecognitionStage.ResultPending)
                {
                    _logger.LogWarning("Recognition result processing skipped. TaskId: {TaskId}, Stage: {Stage}",
                        task.Id, data.RecognitionStage);
                    return;
                }

                // The stage is saved before the download, so a second message for this task stops
                // at the check above. The catch block changes only Status and Message, so after a
                // later failure the stored stage stays SavingResult.
                data.RecognitionStage = RecognitionStage.SavingResult;
                task.Json = JsonConvert.SerializeObject(data);
                _taskRepository.Save(task);

                // Handle is synchronous, so the asynchronous download is waited on here.
                var result = _recognitionDocumentService.GetResult(data.ResultFile).GetAwaiter().GetResult();
                if (result.Stream == null)
                    throw new InvalidOperationException("A recognition result is null");

                // user validation

                var user = _userService.Get(task.UserId, false);
                if (user == null || user.Status != Contracts.Models.UserStatus.Active)
                    throw new InvalidOperationException("User is not valid for recognition result processing");

                // The quota is read before the file is saved. A value of -1 means the quota or
                // usage figures were not available.
                var userAvailableSpace = GetUserAvailableSpaceByQuota(user);

                // Stream.Length is read for the entity size and for the quota check, and a
                // non-seekable stream does not support it.
                if (!result.Stream.CanSeek)
                    throw new InvalidOperationException("Cannot detect a recognition result file size");

                var name = _documentService.GetCopyName(data.FileName, data.ToDirectoryId);

                // When the download reports no content type, the MIME type is detected from the
                // stream itself.
                var item = new FileEntity
                {
                    AccessModifier = 2,
                    Name = name,
                    MimeType = !string.IsNullOrEmpty(result.ContentType)
                        ? result.ContentType
                        : _fileTypeDetector.Detect(result.Stream).MimeType,
                    Description = $"Recognized from document {data.DocumentId} and file {data.FileId}",
                    Size = result.Stream.Length,
                    OwnerId = message.Task.UserId
                };

                var request = new SaveFileServiceRequest
                {
                    SkipSaveLocalStorage = true,
                    Item = item,
                    Stream = result.Stream
                };
                // The file is saved before rights and quota are checked, so it exists in both
                // branches below. In the warning branch it is reachable only through the task
                // link.
                var recognitionResult = _fileService.Save(request);

                if (recognitionResult == null || recognitionResult.Id <= 0)
                    throw new InvalidOperationException("Cannot save recognition result");

                var directory = _directoryService.GetDirectoryHasRights(data.ToDirectoryId, user, AccessType.Write);
                // Any of these sends the task to the warning branch. Unknown quota gives -1, which
                // is <= 0. A quota of 1000 with 400 used gives 600, so a 700-byte result fails and
                // a 500-byte one passes. A null directory means the user lacks Write rights to the
                // target.
                if (userAvailableSpace <= 0 || result.Stream.Length > userAvailableSpace || directory == null)
                {
                    // Links the saved file to the task so the user can still reach the result
                    // without a document.
                    _taskRepository.AddLink(new TaskLinked
                    {
                        FileId = recognitionResult.Id,
                        TaskId = message.Task.Id,
                        UserId = message.Task.UserId
                    });
                    task.Message =
                        "Document cannot be created. User don't have enough space or doesn't have rights to directory";
                    // This outcome ends with a Warning status rather than an exception, so the
                    // task is not marked Error.
                    task.Status = UserTaskStatus.Warning;
                }
                else
                {
                    // use SaveDocument instead of SaveFileToDirectory because of the rights could be different
                    var document = _documentService.SaveDocument(recognitionResult, directory.Id, user, null, null, null,
                        user.ApiContext?.Module ?? Modules.ExternalGateway);
                    if (document == null || document.Id < 1)
                        throw new InvalidOperationException("Cannot create a recognition result document");

                    // The new document id goes into the payload, while the stage in it stays
                    // SavingResult.
                    data.ResultDocumentId = document.Id;
                    task.Json = JsonConvert.SerializeObject(data);
                    task.Status = UserTaskStatus.Completed;
                }

                // Both branches end at 100 percent, and this one save stores the status, message
                // or payload set above.
                task.Percent = 100;
                _taskRepository.Save(task);
            }
            catch (Exception ex)
            {
                // The task is saved as Error with the exception text, and the exception is
                // rethrown to the caller.
                _logger.LogError(ex, "{ExMessage}", ex.Message);
                task.Status = UserTaskStatus.Error;
                task.Message = ex.Message;
                _taskRepository.Save(task);
                throw;
            }
        }

        /// <summary>
        /// Returns -1 when the metrics, the quota size or the used memory is missing. Otherwise it
        /// returns quota size minus used memory, floored at 0. For example, size 500 with 800 used
        /// gives 0, not -300, and both -1 and 0 fail the check in Handle.
        /// </summary>
        private long GetUserAvailableSpaceByQuota(Contracts.Models.User user)
        {
            var metrics = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
            const long maxSize = -1;

            return metrics?.Quota?.Size == null || metrics.Metrics?.UsedMemory == null 
                ? maxSize 
                : Math.Max(0, metrics.Quota.Size - metrics.Metrics.UsedMemory);
        }
    }
}
