/*
 * Finds files with no default storage and publishes their ids in batches as
 * UpdateDefaultStorageMessage. The cursor startPos starts at 0 and is set to the last id of each
 * batch before the next repository call. The loop ends on a null or empty batch, or on one whose
 * size differs from the batch size.
 */
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Processing.Commands
{
    /// <summary>
    /// Команда для обновления DefaultStorage у файлов (migration.DefaultStorage)
    /// </summary>
    public sealed class UpdateDefaultStorageCommand : ICommand
    {
        private readonly ILogger _logger;
        private readonly IFileRepository _fileRepository;
        private readonly IBusManager _busManager;
        private readonly int _batchSize;

        public UpdateDefaultStorageCommand(ILoggerFactory loggerFactory, IFileRepository fileRepository, ISingleRmqBus bus, ISettings settings)
        {
            _logger = loggerFactory.CreateLogger<UpdateDefaultStorageCommand>();
            _fileRepository = fileRepository;
            _busManager = bus;
            // Batch size comes from the batchSize setting attribute and defaults to 500.
            _batchSize = MessageHandlerSettingsHelper.GetAttIntValue(settings, "batchSize", 500);
        }

        #region ICommand metods

        public void Dispose()
        {
        }

        public void Execute()
        {
            _logger.LogInformation("Start UpdateDefaultStorageCommand");
            long startPos = 0;

            while (true)
            {
                // Получаем пачку File с DefaultStorage == null
                var fileIds = _fileRepository.GetFilesWithoutStorageId(_batchSize, startPos);

                if (fileIds == null || fileIds.Count == 0)
                {
                    _logger.LogInformation("No more files without StorageId");
                    break;
                }

                // Отправляем пачку в шину
                startPos = fileIds.Last();
                _logger.LogInformation("Sending batch of {Count} files", fileIds.Count);
                var message = new UpdateDefaultStorageMessage
                {
                    FileIds = fileIds
                };

                _busManager.Publish(message);

                // Если вернули меньше чем batchSize, значит больше нет
                if (fileIds.Count != _batchSize)
                    break;
            }

            _logger.LogInformation("End UpdateDefaultStorageCommand");
        }

        #endregion
    }
}
