/*
 * Manages storage configurations: it validates and saves new and changed settings, reports whether
 * storages hold files, deletes configurations, enables or disables them, and starts, tracks and
 * cancels migrations between two storages. Settings are stored as JSON according to the
 * configuration type. A requested encryption flag turns S3 into S3Encrypted and Fs into
 * FsEncrypted. A migration is a root user task whose id is written to the source configuration's
 * MigrationTaskId. Progress and cancellation later find the task through that id, and its child
 * tasks count the progress. ClearMigratedFilesByStorageId removes old source copies listed in the
 * migration history once nothing refers to them.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Services.Common;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IFileRepository = Storage.Server.Dal.Files.IFileRepository;
using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Every public method works synchronously, and external storage calls are blocked on with
/// GetAwaiter().GetResult().
/// </summary>
public sealed class StorageConfigurationService : IStorageConfigurationService
{
    private readonly IStorageConfigurationRepository _storageConfigurationRepository;
    
    private readonly ITaskRepository _taskRepository;
    /// <summary>
    /// The logger is built from the injected factory, and the S3 validation uses it as well.
    /// </summary>
    private readonly ILogger _logger;
    private readonly IFileRepository _fileRepository;
    /// <summary>
    /// Migration history is used to block changes and deletes while copies are pending, and to find
    /// source copies to clean up.
    /// </summary>
    private readonly IMigratedFilesRepository _migratedFilesRepository;
    private readonly IExternalStorageFactory _externalStorageFactory;
    private readonly IFileLocalStorageFactory _fileLocalStorageFactory;
    private readonly IBusManager _busManager;

    public StorageConfigurationService(
        IStorageConfigurationRepository storageConfigurationRepository,
        ITaskRepository taskRepository,
        ILoggerFactory loggerFactory,
        IFileRepository fileRepository,
        IMigratedFilesRepository migratedFilesRepository,
        IExternalStorageFactory externalStorageFactory,
        IFileLocalStorageFactory fileLocalStorageFactory, 
        IBusManager busManager)
    {
        // Only the logger factory is null-checked, because it is the only dependency used inside
        // the constructor.
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _storageConfigurationRepository = storageConfigurationRepository;
        _taskRepository = taskRepository;
        _logger = loggerFactory.CreateLogger<StorageConfigurationService>();
        _fileRepository = fileRepository;
        _migratedFilesRepository = migratedFilesRepository;
        _externalStorageFactory = externalStorageFactory;
        _fileLocalStorageFactory = fileLocalStorageFactory;
        _busManager = busManager;
    }
    
    /// <summary>
    /// Validation runs first, so an invalid name or type fails with a BadRequest before anything is
    /// serialised or saved.
    /// </summary>
    public StorageConfigurationDto AddConfiguration(AddStorageConfigurationDto newConfig, long ownerId)
    {
        ValidationStorageConfigurationResultDto result = ValidateConfiguration(newConfig);
        if (!result.Success)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_ConfigValidationFailed, 
                "Validation of storage configuration is failed.", result.Details);
        }

        // The new record gets Id 0 and is always enabled. Only the settings block matching the
        // type is serialised into Json, and the other block is ignored.
        StorageConfiguration configuration = new()
        {
            Id = 0,
            Name = newConfig.Name,
            Type = newConfig.Type,
            Json = newConfig.Type switch
            {
                StorageConfigurationType.S3 or StorageConfigurationType.S3Encrypted => JsonConvert.SerializeObject(newConfig.S3ConfigurationSettings),
                StorageConfigurationType.Fs or StorageConfigurationType.FsEncrypted => JsonConvert.SerializeObject(newConfig.FsConfigurationSettings),
                _ => throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_UnknownConfigType, "Unknown storage configuration type."),
            },
            IsEnabled = true,
            OwnerId = ownerId
        };
        // Если шифрование включено, меняем тип конфигурации
        if (newConfig.IsEncrypted)
        {
            // Types other than plain S3 or Fs keep their value, so already-encrypted types are not
            // changed again.
            configuration.Type = newConfig.Type switch
            {
                StorageConfigurationType.S3 => StorageConfigurationType.S3Encrypted,
                StorageConfigurationType.Fs => StorageConfigurationType.FsEncrypted,
                _ => newConfig.Type
            };
        }
        StorageConfiguration saved = _storageConfigurationRepository.Save(configuration);
        return new StorageConfigurationDto(saved, false);
    }

    /// <summary>
    /// This builds the same entity as AddConfiguration, but it keeps the caller's Id, IsEnabled and
    /// OwnerId.
    /// </summary>
    public StorageConfigurationDto UpdateConfiguration(long storageConfigId, UpdateStorageConfigurationDto config)
    {
        ValidationStorageConfigurationResultDto result = ValidateConfiguration(config);
        if (!result.Success)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_ConfigValidationFailed, 
                "Validation of storage configuration is failed.", result.Details);
        }

        StorageConfiguration configuration = new()
        {
            Id = storageConfigId,
            Name = config.Name,
            Type = config.Type,
            Json = config.Type switch
            {
                StorageConfigurationType.S3 or StorageConfigurationType.S3Encrypted => JsonConvert.SerializeObject(config.S3ConfigurationSettings),
                StorageConfigurationType.Fs or StorageConfigurationType.FsEncrypted => JsonConvert.SerializeObject(config.FsConfigurationSettings),
                _ => throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_UnknownConfigType, "Unknown storage configuration type."),
            },
            IsEnabled = config.IsEnabled,
            OwnerId = config.OwnerId
        };
        // Если шифрование включено, меняем тип конфигурации
        if (config.IsEncrypted)
        {
            configuration.Type = config.Type switch
            {
                StorageConfigurationType.S3 => StorageConfigurationType.S3Encrypted,
                StorageConfigurationType.Fs => StorageConfigurationType.FsEncrypted,
                _ => config.Type
            };
        }

        // The existing record is loaded only after validation and building, so a bad request fails
        // on validation before it can fail on a missing storage.
        StorageConfiguration oldConfig = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId) ??
                                         throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_StorageNotFound, "Storage was not found.");
        
        // Both JSON strings are parsed and compared as token trees, not as text, so formatting
        // differences alone do not count as a change. Renaming or enabling a storage passes
        // without checking its files.
        if (oldConfig.Type != configuration.Type || !JToken.DeepEquals(JToken.Parse(oldConfig.Json), JToken.Parse(configuration.Json)))
        {
            var hasFiles = _fileRepository.ContainsFilesInStorage(storageConfigId);
            var hasPendingCopies = _migratedFilesRepository.HasPendingSourceCopies(storageConfigId);
            // If the type or the settings change, the update is refused while the storage holds
            // files or is the source of copies still pending.
            if (hasFiles || hasPendingCopies)
            {
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_ChangeConfigWithFiles, 
                    "Storage contains files or pending migrated copies.");
            }
        }


        StorageConfiguration saved = _storageConfigurationRepository.Save(configuration);
        return new StorageConfigurationDto(saved, false);
    }

    public ICollection<StorageConfigurationDto> GetAllConfigurations(
        StorageConfigurationRequest request)
    {
        // The ids of storages that hold files are loaded once into a set, so each configuration's
        // flag is a lookup in memory rather than a query per row.
        var contains = _fileRepository.GetContainsFilesInStorage().ToHashSet();
        var result = _storageConfigurationRepository.GetAll(request)
            .Select(config => new StorageConfigurationDto(config, contains.Contains(config.Id))).ToList();
        return result;
    }

    public StorageConfigurationDto GetStorageConfigurationById(long storageConfigId)
    {
        StorageConfiguration configuration = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId) ??
                                          throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_StorageNotFound,
                                              $"Storage configuration with id \"{storageConfigId}\" not found.");
        var containsFiles = _fileRepository.ContainsFilesInStorage(configuration.Id);
        return new StorageConfigurationDto(configuration, containsFiles);
    }

    /// <summary>
    /// Only pending migrated copies block the delete here. Whether the storage still holds files is
    /// not checked.
    /// </summary>
    public bool DeleteStorageConfigurationById(long storageConfigId)
    {
        if (_migratedFilesRepository.HasPendingSourceCopies(storageConfigId))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_ChangeConfigWithFiles,
                "Storage contains pending migrated copies.");
        }

        return _storageConfigurationRepository.Delete(storageConfigId);
    }

    /// <summary>
    /// History entries are handled one at a time. A failure on one entry is logged and does not
    /// stop the rest.
    /// </summary>
    public void ClearMigratedFilesByStorageId(long storageConfigId)
    {
        var history = _migratedFilesRepository.GetByOriginStorageId(storageConfigId);
        foreach (MigratedFileInfo historyItem in history)
        {
            // An entry is skipped if it has no external id, if its folder flag is unknown, or if
            // SourceIsLocal is anything but an explicit false.
            if (string.IsNullOrWhiteSpace(historyItem.SourceExternalId)
                || historyItem.SourceIsFolder == null
                || historyItem.SourceIsLocal != false)
            {
                continue;
            }

            // A folder copy cannot be deleted without the directory that contains it.
            if (historyItem.SourceIsFolder == true && historyItem.SourceDirectoryId == null)
            {
                continue;
            }

            try
            {
                // The copy is kept while another file still points to the same physical object,
                // because deleting it would break that file.
                if (_fileRepository.HasPhysicalReference(storageConfigId,
                        historyItem.MigratedFileId,
                        historyItem.SourceExternalId,
                        historyItem.SourceDirectoryId,
                        historyItem.SourceIsFolder == true))
                {
                    continue;
                }

                // For a folder, the external id must parse as an invariant integer. For example,
                // "42" parses and deletes folder 42, while "abc" gives false with no call made.
                // For a file, a persist request is built from the storage id, the default doc
                // name, the migrated file id and the external id.
                var deleted = historyItem.SourceIsFolder == true
                    ? long.TryParse(historyItem.SourceExternalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var folderId)
                      && _externalStorageFactory.GetFolderAsync(storageConfigId).GetAwaiter().GetResult()
                          .Delete(historyItem.SourceDirectoryId!.Value, folderId, FileStorageConsts.DocDefault)
                    : _externalStorageFactory.GetAsync(storageConfigId).GetAwaiter().GetResult()
                        .Delete(new PersistStorageRequest
                        {
                            StorageId = storageConfigId,
                            StorageName = FileStorageConsts.DocDefault,
                            FileId = historyItem.MigratedFileId.ToString(CultureInfo.InvariantCulture),
                            ExternalId = historyItem.SourceExternalId,
                        });

                // The history record is removed only when the storage reports a successful delete,
                // so a failed delete is tried again on the next run.
                if (deleted)
                {
                    _migratedFilesRepository.DeleteRecord(historyItem.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Не удалось очистить исходную копию: HistoryId={HistoryId}, FileId={FileId}, StorageId={StorageId}",
                    historyItem.Id,
                    historyItem.MigratedFileId,
                    storageConfigId);
            }
        }
    }

    /// <summary>
    /// Only IsEnabled is changed. The returned DTO also reports whether the storage holds files.
    /// </summary>
    public StorageConfigurationDto SetStorageConfigurationEnabledState(long storageConfigId, bool value)
    {
        StorageConfiguration config = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId) ?? 
                                      throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_StorageNotFound, 
                                          $"Couldn't find a configuration with id \"{storageConfigId}\"");
        config.IsEnabled = value;
        StorageConfiguration result =_storageConfigurationRepository.Save(config);
        var containsFiles = _fileRepository.ContainsFilesInStorage(config.Id);
        return new StorageConfigurationDto(result, containsFiles);
    }

    /// <summary>
    /// Both configurations must exist before anything is checked or created.
    /// </summary>
    public StorageMigrationInfoDto MigrateStorageFiles(long fromStorageConfigId, long toStorageConfigId)
    {
        StorageConfiguration fromConfig = _storageConfigurationRepository.GetStorageConfigurationById(fromStorageConfigId) ??
                                          throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_StorageNotFound,
                                              $"Storage configuration with id \"{fromStorageConfigId}\" not found.");

        StorageConfiguration toConfig = _storageConfigurationRepository.GetStorageConfigurationById(toStorageConfigId) ??
                                        throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_StorageNotFound,
                                            $"Storage configuration with id \"{toStorageConfigId}\" not found.");


        if (fromConfig.MigrationTaskId.HasValue)
        {
            //Проверяем не идет ли миграция
            var migrationTask = _taskRepository.Get(fromConfig.MigrationTaskId.Value);
            // If the earlier migration is still Waiting or InProgress, that task is returned and
            // no new message or task is created, so repeated calls do not start parallel
            // migrations. A missing task or one that has finished lets a new migration start.
            if (migrationTask?.Status is UserTaskStatus.Waiting or UserTaskStatus.InProgress)
            {
                return new StorageMigrationInfoDto(migrationTask, fromStorageConfigId, 0, 0, ArraySegment<long>.Empty);
            }
        }
        
        var message = new MigrateStorageMessage
        {
            From = fromConfig.Id,
            To = toConfig.Id,
        };
        
        UserTask task = new()
        {
            Type = UserTaskType.MigrateStorage,
            Status = UserTaskStatus.Waiting,
            Json = JsonConvert.SerializeObject(message),
        };

        //Создаем корневую задачу
        UserTask result = _taskRepository.Save(task);
        // The task is saved before publishing, and its id is linked to the source configuration
        // after publishing. If Publish throws, the configuration keeps its previous task link.
        _busManager.Publish(message);

        fromConfig.MigrationTaskId = result.Id;
        _storageConfigurationRepository.Save(fromConfig);
        return new StorageMigrationInfoDto(result, fromStorageConfigId, 0, 0, ArraySegment<long>.Empty);
    }

    public StorageMigrationInfoDto GetMigrationStorageFilesInfo(long storageConfigId)
    {
        StorageConfiguration storageConfiguration = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId) ?? 
                                                    throw new ApiException(ApiStatusCode.BadRequest, 
                                                        (int)ApiStorageErrorCode.StorageServer_StorageNotFound,
                                                        $"Storage configuration with Id \"{storageConfigId}\" not found");


        // A storage that never migrated gets a placeholder task with Unknown status and 0 percent,
        // not an error.
        if (!storageConfiguration.MigrationTaskId.HasValue)
        {
            return new StorageMigrationInfoDto(new UserTask { Status = UserTaskStatus.Unknown, Percent = 0d }, storageConfigId, 0, 0, ArraySegment<long>.Empty);
        }

        UserTask migrationTask = _taskRepository.Get(storageConfiguration.MigrationTaskId.Value) ?? 
                                 throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_StorageNotFound,
                                     $"Migration task with Id \"{storageConfiguration.MigrationTaskId.Value}\" not found");
        
        //get total tasks
        ICollection<UserTask> childTasks = _taskRepository.GetTasksByParentId(migrationTask.Id);
        
        // Only Success and Failed children count as finished. Children in any other status lower
        // the percentage.
        List<UserTask> successTasks = childTasks.Where(file => file.Status == UserTaskStatus.Success)
            .ToList();
        List<long> failedTasks = childTasks.Where(file => file.Status == UserTaskStatus.Failed)
            .Select(task => task.Id)
            .ToList();

        // With no children yet, the stored percentage is left unchanged and nothing is saved,
        // which also avoids a division by zero.
        if (childTasks.Count != 0)
        {
            // For example, 10 children with 6 succeeded and 1 failed give 7 / 10 * 100 = 70.00.
            // The percentage is stored on the root task, so this read also writes.
            double percentage = (double)(successTasks.Count + failedTasks.Count) / childTasks.Count * 100;
            migrationTask.Percent = Math.Round(percentage, 2);
            _taskRepository.Save(migrationTask);
        }
        return new StorageMigrationInfoDto(migrationTask, storageConfigId, 
            successTasks.Count, failedTasks.Count, failedTasks);
    }

    /// <summary>
    /// Only the root task is marked Canceled. Child tasks and the configuration's MigrationTaskId
    /// are left as they are, and a missing task or link is silently ignored.
    /// </summary>
    public void CancelMigrationStorage(long storageConfigId)
    {
        StorageConfiguration storageConfiguration = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId) ?? 
                                                    throw new ApiException(ApiStatusCode.BadRequest, 
                                                        (int)ApiStorageErrorCode.StorageServer_StorageNotFound,
                                                        $"Storage configuration with Id \"{storageConfigId}\" not found");
        if (!storageConfiguration.MigrationTaskId.HasValue)
        {
            return;
        }

        UserTask? task = _taskRepository.Get(storageConfiguration.MigrationTaskId.Value);
        if (task != null)
        {
            task.Status = UserTaskStatus.Canceled;
            _taskRepository.Save(task);
        }
    }

    /// <summary>
    /// Checks stop at the first problem, so Details holds at most one field name from the name and
    /// type checks. Encrypted types are rejected here, because encryption is requested through
    /// IsEncrypted and not through Type.
    /// </summary>
    public ValidationStorageConfigurationResultDto ValidateConfiguration(AddStorageConfigurationDto config)
    {
        List<string> invalidFields = [ ];
        if (config == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_EmptyConfigCallback);
        }
        if (string.IsNullOrWhiteSpace(config.Name))
        {
            invalidFields.Add(nameof(config.Name));
            return new ValidationStorageConfigurationResultDto(false, invalidFields);
        }
        if (config.Type != StorageConfigurationType.S3 
            && config.Type != StorageConfigurationType.Fs)
        {
            invalidFields.Add(nameof(config.Type));
            return new ValidationStorageConfigurationResultDto(false, invalidFields);
        }
        switch (config.Type)
        {
            case StorageConfigurationType.S3:
                // The settings block for the chosen type is passed to its validator and used
                // as-is, without a null check here.
                return config.S3ConfigurationSettings.ValidateS3Configuration(_logger);
            case StorageConfigurationType.Fs:
                return config.FsConfigurationSettings.ValidateFsConfiguration();
            default:
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_UnknownConfigType, "Unknown storage type");
        }
    }

    /// <summary>
    /// This overload applies the same rules as the one for new configurations, but to the update
    /// DTO.
    /// </summary>
    public ValidationStorageConfigurationResultDto ValidateConfiguration(UpdateStorageConfigurationDto config)
    {
        List<string> invalidFields = [ ];
        if (config == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_EmptyConfigCallback);
        }
        if (string.IsNullOrWhiteSpace(config.Name))
        {
            invalidFields.Add(nameof(config.Name));
            return new ValidationStorageConfigurationResultDto(false, invalidFields);
        }
        if (config.Type != StorageConfigurationType.S3 
            && config.Type != StorageConfigurationType.Fs)
        {
            invalidFields.Add(nameof(config.Type));
            return new ValidationStorageConfigurationResultDto(false, invalidFields);
        }
        switch (config.Type)
        {
            case StorageConfigurationType.S3:
                return config.S3ConfigurationSettings.ValidateS3Configuration(_logger);
            case StorageConfigurationType.Fs:
                return config.FsConfigurationSettings.ValidateFsConfiguration();
            default:
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiStorageErrorCode.StorageServer_UnknownConfigType, "Unknown storage type");
        }
    }
}
