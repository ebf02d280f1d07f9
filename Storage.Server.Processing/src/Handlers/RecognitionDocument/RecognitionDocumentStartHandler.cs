/*
 * Checks a request to turn a PDF document into docx or xlsx, starts recognition through the
 * recognition service and records the target in the task. Handle checks the type, the caller's
 * read right, the document type and MIME type, then resolves the target directory and the source
 * file. It then blocks on the async start call and writes a RecognitionDocumentTaskData as the
 * task JSON. The processing handler in this document later reads FileName, ToDirectoryId,
 * DocumentId and FileId from that data. Success saves the task as Process; any failure saves it as
 * Error with the exception text and rethrows.
 */
using System.IO;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages.RecognitionDocument;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.UserTasks.RecognitionDocument;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.RecognitionDocument;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserQuotas;

namespace Storage.Server.Processing.Handlers.RecognitionDocument
{
    /// <summary>
    /// Обработчик запуска распознования документа
    /// </summary>
    public sealed class RecognitionDocumentStartHandler : IMessageHandler<RecognitionDocumentStartMessage>
    {
        private readonly ISettings _settings;
        private readonly IFileService _fileService;
        private readonly IDirectoryService _directoryService;
        private readonly IDocumentService _documentService;
        /// <summary>
        /// The task repository is the only store Handle writes to: the task is saved once on
        /// success or once in the catch.
        /// </summary>
        private readonly ITaskRepository _taskRepository;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IRecognitionDocumentService _recognitionDocumentService;
        private readonly IUserActionService _actionService;
        private readonly IUserQuotaService _userQuotaService;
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
        /// <param name="logger"></param>
        /// <param name="singleRmqBus"></param>
        public RecognitionDocumentStartHandler(ISettings settings, IFileService fileService, IDirectoryService directoryService, IDocumentService documentService,
            ITaskRepository taskRepository, IDocumentDirectoryRepository documentDirectoryRepository, IRecognitionDocumentService recognitionDocumentService,
            IUserActionService actionService, IUserQuotaService userQuotaService, ILogger<UnarchivingFileMessageHandler> logger, ISingleRmqBus singleRmqBus)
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
            _logger = logger;
            _singleRmqBus = singleRmqBus;
        }

        /// <summary>
        /// Handle
        /// </summary>
        /// <param name="message"></param>
        public void Handle(RecognitionDocumentStartMessage message)
        {
            // A null message throws before the try, so no task is marked Error for it.
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            var logMessageId = Guid.NewGuid().ToString();
            // The task arrives with the message and is changed and saved in place; both the
            // success path and the catch write to this same object.
            var task = message.Task;
            var type = message.Type;
            
            try
            {
                // Only docx and xlsx are accepted as targets. Because && binds tighter than ||,
                // the check reads "empty, or neither docx nor xlsx".
                if (string.IsNullOrEmpty(type) || type != "docx" && type != "xlsx")
                    throw new Exception("Incorrect type parameter");

                // The document is fetched with a check of the caller's read right, so an
                // inaccessible document counts as not found.
                var document = _documentService.CheckRightsToDirectory(message.DocumentId, message.User, AccessType.Read);
                if (document == null)
                    throw new Exception("Document not found");

                if (document.Type != DocumentType.Common)
                    throw new Exception("Incorrect document type");

                // Only PDF sources are sent to recognition.
                if (document.MimeType != "application/pdf")
                    throw new Exception("Incorrect MimeType");

                // A DestDirId of 0 means the result goes to the source document's own directory.
                var dirId = message.DestDirId;
                // With DestDirId 0 and a document in directory 42, the target becomes 42. Any
                // other value is kept as given, and its write right is checked only later by the
                // processing handler.
                if (dirId == 0)
                    dirId = document.DirectoryId;

                var fileTuple = _fileService.Get(message.FileId);
                // A null tuple and a null first item both end as "File was not found"; only Item1
                // is passed on to recognition.
                if (fileTuple == null || fileTuple.Item1 == null)
                    throw new Exception("File was not found");

                // The track id returned by the service is kept in the task data for later result
                // handling.
                var taskTrackId = _recognitionDocumentService.StartRecognition(fileTuple.Item1, document.Name, type).GetAwaiter().GetResult();
                // FileName keeps the source name and swaps its extension for the target type.
                // Example: document "report.pdf" with type "docx" gives "report" plus "docx", so
                // "report.docx". Because the type was checked above, the Split leaves it
                // unchanged.
                var taskData = new RecognitionDocumentTaskData
                {
                    TaskTrackId = taskTrackId,
                    ToDirectoryId = dirId,
                    FileId = message.FileId,
                    DocumentId = message.DocumentId,
                    FileName =
                        $"{Path.GetFileNameWithoutExtension(document.Name)}.{message.Type.Split(".").LastOrDefault()}",
                    RecognitionStage = RecognitionStage.Processing
                };
                // Replaces any JSON the task held before with the new recognition data.
                task.Json = JsonConvert.SerializeObject(taskData);

                // The stage is saved as Processing. The processing handler in this document
                // continues only at ResultPending and skips a task at this stage.
                task.Status = UserTaskStatus.Process;
                // This save runs only after StartRecognition has returned a track id. A throw from
                // that call reaches the catch and marks the task Error instead.
                _taskRepository.Save(task);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{ExMessage}", ex.Message);
                task.Status = UserTaskStatus.Error;
                // The exception text, such as "Incorrect MimeType", becomes the task message.
                task.Message = ex.Message;
                _taskRepository.Save(task);
                // The throw keeps the original stack trace, so the caller of Handle still sees the
                // failure after the Error state is saved.
                throw;
            }
        }
    }
}
