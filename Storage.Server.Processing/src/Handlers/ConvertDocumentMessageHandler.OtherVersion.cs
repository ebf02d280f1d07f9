/*
 * Converts one stored document to another format as a user task. Handle marks the task Run, runs
 * Process, and marks it Completed, or Error with the exception logged and rethrown. Process loads
 * the document and checks the requested output type with the converter, then hands the converter a
 * one-hour read link to the document's current file version. It saves the resulting bytes as a new
 * file owned by the task's user and links that file to the task. Finally it publishes a metrics
 * recalculation message for that user.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;

namespace Storage.Server.Processing.Handlers;

public sealed class ConvertDocumentMessageHandler : IMessageHandler<ConvertDocumentMessage>
{
    private readonly IFileService _fileService;
    private readonly IConvertFileService _convertFileService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IDocumentRepository _documentRepository;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly ITaskRepository _taskRepository;
    private readonly ILogger _logger;

    public ConvertDocumentMessageHandler(IFileService fileService, IConvertFileService convertFileService,
        IDocumentRepository documentRepository, ILinkItemRepository linkItemRepository,
        ITaskRepository taskRepository, ILogger<ConvertDocumentMessageHandler> logger,
        ISingleRmqBus singleRmqBus)
    {
        _fileService = fileService;
        _convertFileService = convertFileService;
        _documentRepository = documentRepository;
        _linkItemRepository = linkItemRepository;
        _taskRepository = taskRepository;
        _logger = logger;
        _singleRmqBus = singleRmqBus;
    }

    public void Handle(ConvertDocumentMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var task = message.Task;

        UserTaskUpdate(task, status: UserTaskStatus.Run);

        try
        {
            Process(message);

            UserTaskUpdate(task, status: UserTaskStatus.Completed);
        }
        catch (Exception e)
        {
            UserTaskUpdate(task, status: UserTaskStatus.Error);

            _logger.LogError(e, "{EMessage}", e.Message);

            throw;
        }
    }

    /// <summary>
    /// Applies only the values that are supplied and saves the task on every call, so a status-only
    /// update leaves Percent unchanged.
    /// </summary>
    private void UserTaskUpdate(UserTask task, UserTaskStatus? status, double? percent = default)
    {
        if (percent.HasValue) task.Percent = percent.Value;
        if (status.HasValue) task.Status = status.Value;

        _taskRepository.Save(task);
    }

    private void Process(ConvertDocumentMessage message)
    {
        if (_logger.IsEnabled(LogLevel.Information)) 
            _logger.LogInformation("Start convert document: {MessageDocumentId}", message.DocumentId);

        // Fetches the short form of the document; a missing document fails the task with NotFound.
        var doc = _documentRepository.GetShort([message.DocumentId]).FirstOrDefault();

        if (doc == null)
            throw new ApiException(ApiStatusCode.NotFound);

        string fileName = Path.GetFileNameWithoutExtension(doc.Name);
        // The input type is the extension derived from the stored MIME type, with its dots
        // trimmed.
        string inputType = doc.MimeType.GetExtensionSafe().Trim('.');

        if (string.IsNullOrEmpty(message.Type))
            throw new ApiException(ApiStatusCode.InvalidValue, "Output type not found");

        // Normalises the requested type, e.g. ".PDF" becomes "pdf", so that it can be compared
        // with the lower-case literals below.
        string outputType = message.Type.Trim('.').ToLowerInvariantLocal();

        if (!_convertFileService.CanConvert(inputType, outputType))
            throw new ApiException(ApiStatusCode.InvalidValue, $"Conversion from {inputType} to {outputType} is not supported");

        // The converter reaches the document through this saved link, which grants read access to
        // version doc.FileId for one hour, both as the lifetime type and as an explicit UTC
        // expiry.
        var link = _linkItemRepository.Save(new LinkItem
        {
            AccessType = AccessType.Read,
            EntityId = doc.Id,
            EntityType = EntityTypes.File,
            LifeTime = Contracts.Entities.LinkLifeTimeType.OneHour,
            UserId = message.Task.UserId,
            Version = doc.FileId,
            Uid = Guid.NewGuid().ToString(),
            ExpirationDate = DateTime.UtcNow.AddHours(1)
        });

        byte[]? buffer = _convertFileService.Convert(link, inputType, outputType, fileName);

        // For jpg and png output the saved file gets a zip extension and MIME type instead; e.g.
        // "scan.pdf" converted to png is saved as "scan.zip".
        if (new HashSet<string>{ "jpg", "png"}.Contains(outputType))
            outputType = "zip";

        // Keeps the original base name, e.g. "report.docx" converted to pdf gives "report.pdf",
        // and derives the MIME type from that name.
        string name = fileName + "." + outputType;
        string mime = name.GetMimeType();

        if (buffer != null)
        {
            if (_logger.IsEnabled(LogLevel.Information)) 
                _logger.LogInformation("converted document:{MessageDocumentId}", message.DocumentId);

            using var ms = new MemoryStream(buffer);
            
            var file = new FileEntity
            {
                AccessModifier = 2,
                Name = name,
                MimeType = mime,
                Description = $"Converted from {fileName}",
                Size = ms.Length,
                OwnerId = message.Task.UserId
            };

            // Stores the buffer as a new file with SkipSaveLocalStorage set; its size is the
            // buffer length.
            var fileConvert = _fileService.Save(new SaveFileServiceRequest { SkipSaveLocalStorage = true, Item = file, Stream = ms });
            
            // Links the new file to the task.
            _taskRepository.AddLink(new Contracts.UserTasks.TaskLinked { FileId = fileConvert.Id, TaskId = message.Task.Id, UserId = message.Task.UserId });

            // Only a pdf result is recorded on the source document as its OfflineFileId, which
            // saves the document again.
            if (outputType == "pdf")
            {
                doc.OfflineFileId = fileConvert.Id;
                
                _documentRepository.Save([doc], false);
            }

            // Requests a recalculation of the user's metrics now that a file was added; this is
            // the message type CalculateUserSpaceByEventHandler handles, and it carries no
            // DocumentId.
            _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage
            {
                UserId = message.Task.UserId,
            });
        }
        else
        {
            // A null buffer from the converter fails the task through Handle's catch.
            throw new InvalidDataException($"Doc or stream no found: {doc.Id}, {message.DocumentId}, fileId: {doc.FileId}, folderId: {doc.DirectoryId}");
        }
    }
}
