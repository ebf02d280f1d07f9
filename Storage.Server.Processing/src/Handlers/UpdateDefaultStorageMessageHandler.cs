/*
 * Moves a batch of files to the current default external storage in response to a queue message.
 * It resolves the default storage through the factory and, if that storage has an id, reassigns
 * all listed file ids to it in one repository call.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.Impl.FileStorages;

namespace Storage.Server.Processing.Handlers
{
    public sealed class UpdateDefaultStorageMessageHandler : IMessageHandler<UpdateDefaultStorageMessage>
    {
        private readonly ILogger _logger;
        private readonly IFileRepository _fileRepository;
        private readonly IExternalStorageFactory _storageFactory;

        public UpdateDefaultStorageMessageHandler(
            ILoggerFactory loggerFactory,
            IFileRepository fileRepository,
            IExternalStorageFactory storageFactory)
        {
            _logger = loggerFactory.CreateLogger<UpdateDefaultStorageMessageHandler>();
            _fileRepository = fileRepository;
            _storageFactory = storageFactory;
        }

        public void Handle(UpdateDefaultStorageMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));
            
            _logger.LogInformation("Processing {Count} fileIds", message.FileIds.Count);
            // Blocks on the async factory call because Handle itself is synchronous.
            var defaultStorage = _storageFactory.GetDefaultAsync().GetAwaiter().GetResult();
            // Both the storage and its StorageId must be present. If either is missing, the
            // handler logs an error and returns without throwing, and no files change.
            if (defaultStorage is null)
            {
                _logger.LogError("Default storage is null. Cannot update StorageId.");
                return;
            }
            if (defaultStorage.StorageId is null)
            {
                _logger.LogError("Default storage returned without StorageId. Cannot update StorageId for files.");
                return;
            }
            var storageId = defaultStorage.StorageId.Value;
            _fileRepository.UpdateStorage(message.FileIds, storageId);
            _logger.LogInformation("Updated {Count} files to default storage {StorageId}", message.FileIds.Count, storageId);
        }
    }
}
