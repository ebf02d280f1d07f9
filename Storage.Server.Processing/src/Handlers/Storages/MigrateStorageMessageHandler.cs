/*
 * Starts moving every file of one storage into another as a tracked user task. Handle reads the
 * migration info for the source storage and continues only while its status is New. It lists the
 * source storage's files and hands them to the migration service as one batch tagged with the task
 * id, then marks the task Process. With no files, the task is completed at once, and any exception
 * marks it Error without being rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.Services.Files;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Processing.Handlers.Storages
{
    /// <summary>
    /// Migrate storage handler
    /// </summary>
    public sealed class MigrateStorageMessageHandler : IMessageHandler<MigrateStorageMessage>
    {
        private readonly IFileMigrationService _fileMigrationService;
        private readonly IStorageConfigurationService _storageConfigurationService;
        private readonly IFileRepository _fileRepository;
        private readonly ITaskRepository _taskRepository;

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="fileMigrationService"></param>
        /// <param name="storageConfigurationService"></param>
        /// <param name="fileRepository"></param>
        /// <param name="taskRepository"></param>
        public MigrateStorageMessageHandler(IFileMigrationService fileMigrationService,
            IStorageConfigurationService storageConfigurationService, IFileRepository fileRepository,
            ITaskRepository taskRepository)
        {
            _fileMigrationService = fileMigrationService;
            _storageConfigurationService = storageConfigurationService;
            _fileRepository = fileRepository;
            _taskRepository = taskRepository;
        }

        /// <summary>
        /// Handle migration message
        /// </summary>
        /// <param name="message"></param>

        public void Handle(MigrateStorageMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            var migrationInfo = _storageConfigurationService.GetMigrationStorageFilesInfo(message.From);
            // Both lookups run outside the try block, so a failure here reaches the caller and
            // leaves the task unchanged.
            var task = _taskRepository.Get(migrationInfo.TaskId);
            // The status checked is the one from the migration info, not from the loaded task.
            if (migrationInfo.Status != UserTaskStatus.New)
                return;

            try
            {
                // Each identifier pairs a source file id with the target storage message.To.
                // Select is deferred, so the projection runs again each time fileIds is
                // enumerated, both in Any below and wherever the migration service enumerates it.
                var fileIds = _fileRepository.GetFilesByStorageId(message.From).Select(file => new FileIdentifier
                {
                    FileId = file.Id, TargetStorageId = message.To
                });
                if (!fileIds.Any())
                {
                    // An empty source storage needs no migration, so the task is completed here at
                    // 100 percent.
                    task.Status = UserTaskStatus.Completed;
                    task.Percent = 100.0;
                    _taskRepository.Save(task);
                    return;
                }

                _fileMigrationService.MigrateFilesBatch(fileIds, task.Id);

                // Process marks the migration as started. This handler sets no completion or
                // percent after the batch call.
                task.Status = UserTaskStatus.Process;
                _taskRepository.Save(task);
            }
            catch (Exception)
            {
                // Only the status is recorded. The exception is neither logged nor rethrown, and
                // the task message is left as it was.
                task.Status = UserTaskStatus.Error;
                _taskRepository.Save(task);
            }
        }
    }
}
