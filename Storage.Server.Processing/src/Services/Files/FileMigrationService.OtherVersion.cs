/*
 * Moves stored files from one storage to another and fans out batch migrations as messages.
 * MigrateFile reads a file through IFileService and writes it either to an external S3 or GCS
 * storage or to a local storage picked by configuration name. It then records the move, points the
 * file's StorageId at the target, and reports success as a bool instead of throwing.
 * MigrateFilesBatch creates one child user task per file, stores the message as JSON in that task
 * and publishes a MigrateFileMessage carrying the task id.
 */
namespace Storage.Server.Processing.Services.Files;

#region using;

using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.Services.Files;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages;
using FileStorage.Core.Helpers;
using FileStorage.Core;
using Newtonsoft.Json;
using System.IO;
using Storage.Server.Dal.Files.Dto;
using System;
using System.Collections.Generic;
using System.Linq;

#endregion

/// <summary>
/// Сервис миграции файлов между хранилищами.
/// </summary>
public sealed class FileMigrationService : IFileMigrationService
{
    private readonly IBusManager _busManager;
    private readonly ITaskRepository _taskRepository;
    private readonly IFileRepository _fileRepository;
    private readonly IMigratedFilesRepository _migratedFilesRepository;
    private readonly IExternalStorageFactory _externalStorageFactory;
    private readonly IFileLocalStorageFactory _fileLocalStorageFactory;
    private readonly IStorageConfigurationService _storageConfigurationService;
    private readonly IFileService _fileService;
    private readonly ILogger<FileMigrationService> _logger;

    /// <summary>
    /// Создаёт новый экземпляр <see cref="FileMigrationService"/>.
    /// </summary>
    /// <param name="busManager">Шина сообщений для отправки сообщений миграции.</param>
    /// <param name="taskRepository">Репозиторий задач пользователя.</param>
    /// <param name="fileRepository">Репозиторий файлов.</param>
    /// <param name="migratedFilesRepository">Репозиторий мигрированных файлов.</param>
    /// <param name="externalStorageFactory">Фабрика внешних хранилищ.</param>
    /// <param name="fileLocalStorageFactory">Фабрика локальных хранилищ.</param>
    /// <param name="fileService">Сервис для работы с файлами.</param>
    /// <param name="storageConfigurationService">Сервис конфигураций хранилищ.</param>
    /// <param name="loggerFactory">Фабрика логгеров.</param>
    public FileMigrationService(
        IBusManager busManager,
        ITaskRepository taskRepository,
        IFileRepository fileRepository,
        IMigratedFilesRepository migratedFilesRepository,
        IExternalStorageFactory externalStorageFactory,
        IFileLocalStorageFactory fileLocalStorageFactory,
        IFileService fileService,
        IStorageConfigurationService storageConfigurationService,
        ILoggerFactory loggerFactory)
    {
        _busManager = busManager;
        _taskRepository = taskRepository;
        _fileRepository = fileRepository;
        _migratedFilesRepository = migratedFilesRepository;
        _externalStorageFactory = externalStorageFactory;
        _fileLocalStorageFactory = fileLocalStorageFactory;
        _fileService = fileService;
        _storageConfigurationService = storageConfigurationService;
        _logger = loggerFactory.CreateLogger<FileMigrationService>();
    }

    /// <summary>
    /// Выполняет миграцию отдельного файла в заданное целевое хранилище.
    /// </summary>
    /// <param name="fileId">Идентификатор файла.</param>
    /// <param name="targetStorageId">Идентификатор целевого хранилища.</param>
    /// <returns><c>true</c>, если файл успешно мигрировал; иначе <c>false</c>.</returns>
    public bool MigrateFile(
        long fileId,
        long targetStorageId)
    {
        try
        {
            // The using declaration disposes the source stream when the method exits, including on
            // the early return and on exceptions.
            var (stream, file) = _fileService.Get(fileId);
            using var sourceStream = stream;
            var storageConfigurationDto = _storageConfigurationService.GetStorageConfigurationById(targetStorageId);

            if (stream == null)
            {
                _logger.LogError("Не удалось получить поток файла: FileId={FileId}, TargetStorageId=\"{TargetStorageId}\"", fileId, targetStorageId);

                return false;
            }

            // Only S3Cloud and Gcs configurations go to external storage. Every other type is
            // written to the local storage named by the configuration.
            if (storageConfigurationDto.Type is 
                StorageConfigurationType.S3Cloud or
                StorageConfigurationType.Gcs)
            {
                // The asynchronous factory call is waited on with .Result, so this thread blocks
                // until the storage is available.
                var storageAsync = _externalStorageFactory.GetAsync(targetStorageId).Result;

                // Both FileId and ExternalId come from the decimal text of the id; ExternalId is
                // that text passed through GetSha1Hash. The document is saved under the default
                // document storage name.
                var request = new PersistStorageRequest
                {
                    StorageId = targetStorageId,
                    FileId = fileId.ToString(),
                    ExternalId = fileId.ToString().GetSha1Hash(),
                    Stream = stream,
                    StorageName = FileStorageConsts.DocDefault,
                };

                storageAsync.Save(request);
            }
            else
            {
                var localStorageService = _fileLocalStorageFactory.Get(storageConfigurationDto.Name);

                // Local storage keeps the stream under the file id's decimal text.
                localStorageService.SaveStream(stream, fileId.ToString());
            }

            // The migration record is written before the file row is repointed. A file with no
            // StorageId is recorded with an original storage of 0.
            _migratedFilesRepository.Add(new MigratedFileInfo
            {
                OriginalStorageId = file.StorageId ?? default,
                TargetStorageId = targetStorageId,
                MigratedFileId = fileId,
            });

            file.StorageId = targetStorageId;
            _fileRepository.Update(file);

            _logger.LogInformation("Файл был мигрирован в целевое хранилище: FileId={FileId}, TargetStorageId=\"{TargetStorageId}\"", fileId, targetStorageId);

            return true;
        }
        catch (Exception exception)
        {
            // Any exception from reading, saving or updating is logged and turned into false, so
            // callers must check the return value.
            _logger.LogError(exception, "Ошибка при миграции файла: FileId={FileId}, TargetStorageId=\"{TargetStorageId}\"", fileId, targetStorageId);

            return false; 
        }
    }

    /// <summary>
    /// Выполняет пакетную миграцию файлов в заданное целевое хранилище.
    /// </summary>
    /// <param name="filesToMigrate">Идентификаторы файлов.</param>
    /// <param name="storageMigrationId">Идентификатор родительской задачи миграции хранилища.</param>
    /// <returns>Созданные задачи миграции файлов.</returns>
    public IEnumerable<UserTask> MigrateFilesBatch(
        IEnumerable<FileIdentifier> filesToMigrate,
        long? storageMigrationId)
    {
        ArgumentNullException.ThrowIfNull(filesToMigrate);

        // The input is read only once, so a lazy sequence is not run again by the loop.
        var migrateFiles = filesToMigrate.ToArray();
        
        if (migrateFiles.Length == 0)
        {
            // Empty input creates no tasks and publishes no messages.
            return Enumerable.Empty<UserTask>();
        }

        var tasks = new List<UserTask>();

        foreach (var fileInfo in migrateFiles)
        {
            var messageMigration = new MigrateFileMessage
            {
                FileId = fileInfo.FileId,
                TargetStorageId = fileInfo.TargetStorageId,
            };

            var newTask = new UserTask
            {
                Type = UserTaskType.MigrateFiles,
                Status = UserTaskStatus.New,
                ParentId = storageMigrationId,
            };
            
            // The first save gives the task its Id. That Id is put into the message before it is
            // serialized, so the stored JSON and the published message both carry it, and the task
            // is then saved a second time.
            var savedTask = _taskRepository.Save(newTask);

            messageMigration.TaskId = savedTask.Id;
            savedTask.Json = JsonConvert.SerializeObject(messageMigration);

            _taskRepository.Save(savedTask);

            tasks.Add(savedTask);

            // The message is published only after both saves, so its TaskId always refers to a
            // stored task.
            _busManager.Publish(messageMigration);
        }

        // The returned tasks follow the order of the input identifiers, one task per identifier.
        return tasks;
    }
}
