/*
 * Decides which entities still need a preview and queues one generation request per file for them.
 * Handle branches on EntityType: files and documents are looked up as documents, project
 * attachments as attachments, and any other type uses FileIds and EntityIds paired by position.
 * Entities that are missing, labels or already previewed are skipped, and a document whose file
 * already has a preview is linked to it without new work. CreateGeneratePreviewFileTask checks the
 * file and its format and avoids a second active task for the file. It then creates a Waiting task
 * linked to the file and publishes a FilePreviewGenerateMessage, the type
 * FilePreviewGenerateMessageHandler handles.
 */
using System;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Files;

namespace Storage.Server.Processing.Handlers.FilePreview;

/// <inheritdoc />
public sealed class FileToCheckPreviewMessageHandler : IMessageHandler<FileToCheckPreviewMessage>
{
    private readonly IFileService _fileService;
    private readonly IProjectAttachmentRepository _projectAttachmentRepository;
    private readonly ITaskRepository _taskRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ILogger _logger;

    /// <inheritdoc />
    public FileToCheckPreviewMessageHandler(IFileService fileService,
        IProjectAttachmentRepository projectAttachmentRepository,
        ITaskRepository taskRepository,
        IDocumentRepository documentRepository,
        ILoggerFactory loggerFactory,
        ISingleRmqBus singleRmqBus)
    {
        _fileService = fileService;
        _projectAttachmentRepository = projectAttachmentRepository;
        _taskRepository = taskRepository;
        _documentRepository = documentRepository;
        _singleRmqBus = singleRmqBus;
        _logger = loggerFactory.CreateLogger<FileToCheckPreviewMessageHandler>();
    }

    /// <inheritdoc />
    public void Handle(FileToCheckPreviewMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Without entity ids, or with EntityType None, there is nothing to do; this is logged as
        // an error, but the message still counts as handled.
        if (!message.EntityIds.FastAny() || message.EntityType == EntityTypes.None)
        {
            _logger.LogError("There are no entities for generating preview");
            return;
        }

        // One try covers the whole switch: an exception for one entity logs the error and abandons
        // the ids after it, and nothing is rethrown.
        try
        {
            switch (message.EntityType)
            {
                case EntityTypes.File:
                case EntityTypes.Document:
                    foreach (var entityId in message.EntityIds)
                    {
                        var document = _documentRepository.GetShortById(entityId);
                        if (document is null)
                        {
                            _logger.LogWarning("Cannot find document with id={EntityId}", entityId);
                            continue;
                        }

                        // Labels never get a preview and are skipped without logging.
                        if (document.Type.IsLabel())
                            continue;

                        var fileId = document.FileId;
                        if (document.PreviewFileId.HasValue)
                        {
                            if (_logger.IsEnabled(LogLevel.Information))
                                _logger.LogInformation("The document with id={EntityId} preview has already generated", entityId);
                            continue;
                        }

                        // When the repository reports a preview for this file, the document is
                        // linked through ChangePreviewFileId and no task is created.
                        if (_documentRepository.HasFilePreview(fileId))
                        {
                            if (_logger.IsEnabled(LogLevel.Information))
                                _logger.LogInformation("The file with id={FileId} preview has already generated",
                                    fileId);

                            _documentRepository.ChangePreviewFileId(fileId, document.Id);
                            continue;
                        }

                        // For File and Document entities the entity id is the document id, and the
                        // file id comes from the document.
                        CreateGeneratePreviewFileTask(fileId: fileId, entityId: entityId, entityType: message.EntityType,
                            userId: message.UserId, height: message.Height, width: message.Width);
                    }

                    break;
                case EntityTypes.ProjectAttachment:
                    foreach (var entityId in message.EntityIds)
                    {
                        var attachment = _projectAttachmentRepository.GetById(entityId);
                        if (attachment is null)
                        {
                            _logger.LogWarning("Cannot find attachment with id={EntityId}", entityId);
                            continue;
                        }
                        // Attachments get no per-file preview check like documents do, so an
                        // attachment without its own preview always goes on to
                        // CreateGeneratePreviewFileTask and is stopped only by that method's
                        // checks.
                        if (attachment.PreviewFileId.HasValue)
                        {
                            if (_logger.IsEnabled(LogLevel.Information))
                                _logger.LogInformation("The attachment with id={EntityId} preview has already generated", entityId);
                            continue;
                        }

                        var fileId = attachment.FileId;

                        CreateGeneratePreviewFileTask(fileId: fileId, entityId: entityId, entityType: message.EntityType,
                            userId:message.UserId, height: message.Height, width: message.Width);
                    }

                    break;
                 default:
                // Here the message carries the file ids itself, and the two lists are paired by
                // index, so they must be the same length. For example, FileIds [5, 7] with
                // EntityIds [10, 11] queue (5, 10) and (7, 11), while lists of 2 and 3 ids stop
                // the whole message with a warning.
                if (!message.FileIds!.Any() || !message.EntityIds.Any() 
                    || message.FileIds.Count != message.EntityIds.Count)
                {
                    _logger.LogWarning("The number of file identifiers and entity identifiers does not match.");
                    return;
                }

                for (var i = 0; i < message.FileIds.Count; i++)
                {
                    CreateGeneratePreviewFileTask(fileId: message.FileIds[i], entityId: message.EntityIds[i],
                        entityType: message.EntityType, userId: message.UserId,
                        height: message.Height, width: message.Width);
                }

                break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error during the starting the file preview generating: {ExMessage}", e.Message);
        }
    }

    /// <summary>
    /// Height and width default to 140, but every call in this class passes the message's own
    /// values.
    /// </summary>
    private void CreateGeneratePreviewFileTask(long fileId, long entityId, EntityTypes entityType, long? userId,
        int height = 140, int width = 140)
    {
        var file = _fileService.Get(fileId);

        if (file == null)
        {
            _logger.LogWarning("Cannot find file with id={FileId}", fileId);
            return;
        }

        // The format is judged by the concrete preview service's static IsPreviewAvailable from
        // the stored MIME type and name, so files it rejects never get a task.
        if (!Storage.Server.Services.Impl.Files.FilePreviewService.IsPreviewAvailable(file.Item2.MimeType, file.Item2.Name))
        {
            _logger.LogWarning("File {Item2Id} has unsupported format for generating preview.", file.Item2.Id);
            return;
        }

        // Deduplication is per file: if an active FilePreview task already exists for this file,
        // the method returns silently and this entity gets no message of its own.
        var task = _taskRepository.GetActiveTaskByFile(fileId, UserTaskType.FilePreview);
        if (task is not null)
            return;

        // A missing user id is stored as -1. The task is saved first because its Id is needed for
        // the link and travels inside the published message.
        var userTask = _taskRepository.Save(new UserTask
        {
            Status = UserTaskStatus.Waiting,
            Type = UserTaskType.FilePreview,
            UserId = userId ?? -1
        });

        _taskRepository.AddLink(new TaskLinked
        {
            FileId = fileId,
            TaskId = userTask.Id,
            UserId = userTask.UserId
        });

        _singleRmqBus.Publish(new FilePreviewGenerateMessage
        {
            EntityId = entityId,
            EntityType = entityType,
            FileId = fileId,
            Task = userTask,
            Height = height,
            Width = width
        });
    }
}
