/*
 * Copies an avatar image out of the default external file storage into the avatar upload service,
 * and tracks progress on an optional user task. Handle first sets the task to Running. It then
 * opens the stored file by the message's FileStorageId and passes the stream, the entities, name,
 * type and length to UploadAvatar. Last, it marks the task Finish at 100 percent. Any exception
 * marks the task Error and is rethrown.
 */
using System;
using System.Linq;

using Bsa.Msa.Common.Services.MessageHandling;

using FileStorage.Core.Helpers;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Chats;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Processing.Handlers;

public sealed class PersistAvatarImageMessageHandler : IMessageHandler<PersistAvatarImageMessage>
{
    private readonly IAvatarUploadService _avatarUploadService;
    private readonly ITaskRepository _taskRepository;
    private readonly IPersistFileStorageService _persistFileStorageService;
    private readonly ILogger _logger;

    public PersistAvatarImageMessageHandler(
        IAvatarUploadService avatarUploadService,
        ITaskRepository taskRepository,
        IExternalStorageFactory storageFactory,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(storageFactory);
        _logger = loggerFactory.CreateLogger<PersistAvatarImageMessageHandler>();
        _avatarUploadService = avatarUploadService;
        _taskRepository = taskRepository;
        // GetDefaultAsync is waited on synchronously, so construction blocks until the default
        // storage service is available, and every later Handle call reuses that one service.
        _persistFileStorageService = storageFactory.GetDefaultAsync().Result;
    }

    public void Handle(PersistAvatarImageMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var task = message.UserTask;
        try
        {
            // The task is optional, and every status update below has the same guard, so messages
            // without a task are processed with no task bookkeeping.
            if (task != null)
            {
                task.Status = UserTaskStatus.Running;
                _taskRepository.Save(task);
            }

            _logger.LogWarning("Start FileStorageId:{MessageFileStorageId};Entities:{EntitiesCount};{MessageContentLength};{Name}", message.FileStorageId, message.Entities?.Count, message.ContentLength, _persistFileStorageService.GetType().Name);
            // The storage key is the id the publisher's save returned for the file it stored under
            // the first entity's ExtId (a new id when that is empty).
            var request = new PersistStorageRequest
            {
                ExternalId = message.FileStorageId
            };

            using var stream = _persistFileStorageService.GetStream(request);
            // A missing file ends handling without an exception and without the Finish or Error
            // updates, so a task set to Running above keeps that status.
            if (stream == null)
            {
                _logger.LogWarning("File not found FileStorageId:{MessageFileStorageId};Entities:{EntitiesCount};{MessageContentLength}", message.FileStorageId, message.Entities?.Count, message.ContentLength);
                return;
            }

            _logger.LogWarning("Stream found {StreamPosition}->{StreamLength} FileStorageId:{MessageFileStorageId};Entities:{EntitiesCount};{MessageContentLength}", stream.Position, stream.Length, message.FileStorageId, message.Entities?.Count, message.ContentLength);

            // An empty or null MimeType falls back to image/jpeg. The stream is handed over open,
            // and the using declaration disposes it only after UploadAvatar returns.
            var updateData = new AvatarUpdateData
            {
                OriginalFileStorageId = message.FileStorageId,
                Entities = message.Entities,
                FileName = message.FileName,
                MimeType = string.IsNullOrEmpty(message.MimeType) ? "image/jpeg" : message.MimeType,
                FileStream = stream,
                ContentLength = message.ContentLength
            };
            _avatarUploadService.UploadAvatar(updateData);

            if (task != null)
            {
                task.Percent = 100;
                task.Status = UserTaskStatus.Finish;
                _taskRepository.Save(task);
            }
        }
        catch (Exception e)
        {
            // Error is saved before the exception is logged and rethrown, so the caller of Handle
            // still sees the failure.
            if (task != null)
            {
                task.Status = UserTaskStatus.Error;
                _taskRepository.Save(task);
            }

            _logger.LogError(e, "{EMessage}", e.Message);
            throw;
        }
    }
}
