/*
 * Turns one queued preview request into a stored JPEG preview and records where it belongs. Handle
 * wraps the work in the status of the user task carried by the message: Processing first, then
 * Done or ProcessingError, saving the task each time. It logs any failure instead of rethrowing
 * it. Process loads the original file and asks the preview service for an image. It saves that
 * image as a new protected file built from the original's metadata, links the preview to the
 * original, points the owning document or project attachment at it, and publishes a metrics
 * recalculation.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.FilePreview;
using Storage.Server.Services.Files;
using IFilePreviewService = Storage.Server.Services.FilePreview.IFilePreviewService;

namespace Storage.Server.Processing.Handlers.FilePreview;

/// <inheritdoc />
public sealed class FilePreviewGenerateMessageHandler : IMessageHandler<FilePreviewGenerateMessage>
{
    private readonly IFilePreviewService _filePreviewService;
    private readonly IFileService _fileService;
    private readonly IFilePreviewRepository _filePreviewRepository;
    private readonly IProjectAttachmentRepository _projectAttachmentRepository;
    private readonly ITaskRepository _taskRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;

    /// <inheritdoc />
    public FilePreviewGenerateMessageHandler(IFileService fileService,
        IFilePreviewRepository filePreviewRepository,
        IFilePreviewService filePreviewService,
        IProjectAttachmentRepository projectAttachmentRepository,
        ITaskRepository taskRepository,
        IDocumentRepository documentRepository,
        ILoggerFactory loggerFactory,
        ISingleRmqBus singleRmqBus)
    {
        _fileService = fileService;
        _filePreviewRepository = filePreviewRepository;
        _filePreviewService = filePreviewService;
        _projectAttachmentRepository = projectAttachmentRepository;
        _taskRepository = taskRepository;
        _documentRepository = documentRepository;
        _singleRmqBus = singleRmqBus;
        _logger = loggerFactory.CreateLogger<FilePreviewGenerateMessageHandler>();
    }

    /// <inheritdoc />
    public void Handle(FilePreviewGenerateMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Creating preview for {MessageEntityType} {MessageEntityId}", message.EntityType,
                message.EntityId);
        }
        // The task is saved as Processing before any work starts, so its state is visible while
        // the preview is being built.
        var task = message.Task;
        task.Status = UserTaskStatus.Processing;
        _taskRepository.Save(task);
        try
        {
            Process(message);
            task.Status = UserTaskStatus.Done;
            _taskRepository.Save(task);
        }
        catch (Exception ex)
        {
            // Exceptions stop here rather than propagating, so the message counts as handled; the
            // failure shows only in the log and in the ProcessingError status.
            _logger.LogError(ex, "Error during file preview generating: {EMessage}", ex.Message);
            task.Status = UserTaskStatus.ProcessingError;
            _taskRepository.Save(task);
        }
    }

    private void Process(FilePreviewGenerateMessage message)
    {
        // Rejects the request unless EntityId is set, EntityType is not None and FileId is not
        // negative; a FileId of 0 still passes this check.
        if (message is not
            { EntityId: { }, EntityType: not EntityTypes.None, FileId: >= 0 })
            throw new ApiException(ApiStatusCode.BadRequest,
                "Incorrect input data of entity for generating a preview");

        var entityId = message.EntityId.Value;
        var fileId = message.FileId;

        // Get returns a pair: Item1 is the original content stream and Item2 its file record.
        var file = _fileService.Get(fileId);

        if (file == null)
            throw new ApiException(ApiStatusCode.BadRequest, $"Cannot find file with id={fileId}");

        var preview = _filePreviewService.CreateFilePreview(new FilePreviewServiceRequest
        {
            OriginalStream = file.Item1,
            FileInfo = file.Item2,
            Height = message.Height,
            Width = message.Width,
        });

        if (preview == null)
            throw new ApiException(ApiStatusCode.BadRequest, $"Cannot create preview for file with id={fileId}");



        // The original's record becomes the template for the preview. Id is reset to default and
        // ExternalId and DirectoryId are cleared, so the record describes a new file rather than
        // the original. The owner is replaced by -1, so the original owner is kept aside first for
        // the metrics message.
        file.Item2.Id = default;
        file.Item2.ExternalId = string.Empty;
        file.Item2.MimeType = "image/jpeg";
        file.Item2.Name = $"preview_{fileId}";
        file.Item2.Description = $"preview_{fileId}";
        file.Item2.DirectoryId = default;
        file.Item2.AccessModifier = (int)FileAccessModifier.Protected;
        var ownerId = file.Item2.OwnerId;
        file.Item2.OwnerId = -1;

        var fileInfo = _fileService.Save(new SaveFileServiceRequest
        {
            Stream = preview,
            Item = file.Item2
        });
        preview.Dispose();
        
        // A null result or an Id of 0 or less counts as failure, and through Handle it marks the
        // task ProcessingError.
        if (fileInfo is not { Id: > 0 }) 
            throw new ApiException(ApiStatusCode.BadRequest, $"PreviewId for fileId={fileId} is not created");

        // Records the pairing of the original file and its new preview, together with the entity
        // that asked for it.
        _filePreviewRepository.Add(new PreviewFileLink
        {
            FileId = fileId,
            PreviewFileId = fileInfo.Id,
            EntityType = message.EntityType,
            EntityId = entityId
        });

        // File and Document entities pass the original fileId and the entity id to the document
        // repository, while project attachments receive the new preview id. Any other entity type
        // gets only the link record above.
        switch (message.EntityType)
        {
            case EntityTypes.File:
            case EntityTypes.Document:
                _documentRepository.ChangePreviewFileId(fileId, entityId);
                break;
            case EntityTypes.ProjectAttachment:
                _projectAttachmentRepository.UpdatePreviewField(entityId, fileInfo.Id);
                break;
        }
        
        // Metrics are recalculated for the original owner of the file.
        _singleRmqBus.Publish(new CalcUserMetricsDocumentMessage {UserId = ownerId});

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Created previewId={PreviewFileId} for fileId={OriginalFileId}", fileInfo.Id,
                fileId);
        }
    }
}
