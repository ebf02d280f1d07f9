/*
 * Persists an uploaded avatar. The handler reads the original image from the default persistent
 * file storage and passes it, with the message's entities and metadata, to the avatar upload
 * service. When the message carries a user task, the task's status is saved at each stage: in
 * progress, then finished or error. Any exception marks the task as Error and is rethrown to the
 * messaging layer.
 */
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

   /// <summary>
   /// The default storage is resolved once here, blocking on the async factory call, so every
   /// message handled by this instance reads from the same storage.
   /// </summary>
   public PersistAvatarImageMessageHandler(IAvatarUploadService avatarUploadService, ITaskRepository taskRepository, IExternalStorageFactory storageFactory, ILoggerFactory loggerFactory)
   {
      ArgumentNullException.ThrowIfNull(storageFactory);
      _logger = loggerFactory.CreateLogger<PersistAvatarImageMessageHandler>();
      _avatarUploadService = avatarUploadService;
      _taskRepository = taskRepository;
      _persistFileStorageService = storageFactory.GetDefaultAsync().Result;
   }

   public void Handle(PersistAvatarImageMessage message)
   {
      ArgumentNullException.ThrowIfNull(message);
      var task = message.UserTask;
      try
      {
         if (task != null)
         {
            task.Status = UserTaskStatus.InProgess;
            _taskRepository.Save(task);
         }
         _logger.LogWarning("Start FileStorageId:{MessageFileStorageId};Entities:{EntitiesCount};{MessageContentLength};{Name}",
            message.FileStorageId, message.Entities?.Count, message.ContentLength, _persistFileStorageService.GetType().Name);
         // The stored file is looked up by the GetSha1Hash value of the ExtId of the entity typed
         // Original. First throws if Entities has no such entity or is null. That exception lands
         // in the catch below and marks the task as Error.
         var stream = _persistFileStorageService.GetStream(new PersistStorageRequest
         {
            ExternalId = message.Entities.First(e => e.Type == AvatarType.Original).ExtId.GetSha1Hash(),
         });
         using (stream)
         {
            // A missing file only logs and returns. No upload happens, and because the finishing
            // save further down is skipped, the task keeps the InProgess status saved above.
            if (stream == null)
            {
               _logger.LogWarning("File not found FileStorageId:{MessageFileStorageId};Entities:{EntitiesCount};{MessageContentLength}", message.FileStorageId, message.Entities?.Count, message.ContentLength);
               return;
            }
         
            _logger.LogWarning("Stream found {StreamPosition}->{StreamLength} FileStorageId:{MessageFileStorageId};Entities:{EntitiesCount};{MessageContentLength}",
               stream.Position, stream.Length, message.FileStorageId, message.Entities?.Count, message.ContentLength);

            // MimeType falls back to image/jpeg when the message leaves it null or empty. The
            // stream is still open during the upload and is disposed by the using block once
            // UploadAvatar returns.
            _avatarUploadService.UploadAvatar(new AvatarUpdateData
            {
               OriginalFileStorageId = message.FileStorageId,
               Entities = message.Entities,
               FileName = message.FileName,
               MimeType = (string.IsNullOrEmpty(message.MimeType) ? "image/jpeg" : message.MimeType),
               FileStream = stream,
               ContentLength = message.ContentLength
            });
         }
         if (task != null)
         {
            task.Percent = 100;
            task.Status = UserTaskStatus.Finished;
            _taskRepository.Save(task);
         }
      }
      catch (Exception ex)
      {
         if (task != null)
         {
            task.Status = UserTaskStatus.Error;
            _taskRepository.Save(task);
         }
         _logger.LogError(ex, "{EMessage}", ex.Message);
         throw;
      }
   }
}
