/*
 * Manages storage configuration records. It creates and updates them after validation, lists and
 * fetches them with a flag telling whether files still sit in each storage, and toggles their
 * enabled state. It also deletes migrated copies and drives storage-to-storage migration. Add and
 * Update follow the same path: validate, serialize the type-specific settings into Json, switch
 * the type to its encrypted variant when IsEncrypted is set, then save through the configuration
 * repository. Migration saves a queued UserTask, publishes a MigrateStorageMessage and stores the
 * task id on the source configuration, and the progress and cancel methods later read that same
 * MigrationTaskId.
 */
using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using FileStorage.Contracts.Rest.Impl.Responses;
using FileStorage.Core.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.FileStorages;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages.Migration;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.FileStorages.Validation;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Of the constructor dependencies only loggerFactory is checked for null, so the others are taken
/// as given.
/// </summary>
public sealed class StorageConfigurationService(
    IStorageConfigurationRepository storageConfigurationRepository,
    ITaskRepository taskRepository,
    ILoggerFactory loggerFactory,
    IFileRepository fileRepository,
    IMigratedFilesRepository migratedFilesRepository,
    IExternalStorageFactory externalStorageFactory,
    IFileLocalStorageFactory fileLocalStorageFactory,
    IBusManager busManager)
    : IStorageConfigurationService
{
    private readonly IStorageConfigurationRepository _storageConfigurationRepository = storageConfigurationRepository;
    private readonly ITaskRepository _taskRepository = taskRepository;
    /// <summary>
    /// The logger is created at construction, so a null loggerFactory throws ArgumentNullException
    /// before any method can run.
    /// </summary>
    private readonly ILogger _logger = (loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory)))
        .CreateLogger<StorageConfigurationService>();
    private readonly IFileRepository _fileRepository = fileRepository;
    private readonly IMigratedFilesRepository _migratedFilesRepository = migratedFilesRepository;
    private readonly IExternalStorageFactory _externalStorageFactory = externalStorageFactory;
    private readonly IFileLocalStorageFactory _fileLocalStorageFactory = fileLocalStorageFactory;
    private readonly IBusManager _busManager = busManager;

    /// <summary>
    /// Validation runs before anything is built, so input with a blank name or a type other than S3
    /// or FileSystem throws BadRequest 51027 carrying the validation details and never reaches the
    /// repository.
    /// </summary>
    public StorageConfigurationDto AddConfiguration(AddStorageConfigurationDto newConfig, long ownerId)
    {
        var validationResult = ValidateConfiguration(newConfig);
        if (!validationResult.Success)
            throw new ApiException(ApiStatusCode.BadRequest, 51027, "Validation of storage configuration is failed.",
                validationResult.Details);

        // Id is set to 0 and IsEnabled to true for a new record, and only the settings object that
        // matches Type is serialized into Json; the other settings object is ignored.
        var config = new StorageConfiguration
        {
            Id = 0,
            Name = newConfig.Name,
            Type = newConfig.Type,
            Json = newConfig.Type switch
            {
                StorageConfigurationType.S3 or StorageConfigurationType.S3Encrypted
                    => JsonConvert.SerializeObject(newConfig.S3ConfigurationSettings),
                StorageConfigurationType.FileSystem or StorageConfigurationType.FileSystemEncrypted
                    => JsonConvert.SerializeObject(newConfig.FsConfigurationSettings),
                _ => throw new ApiException(ApiStatusCode.BadRequest, 62002, "Unknown storage configuration type.")
            },
            IsEnabled = true,
            OwnerId = ownerId
        };
        // For example, Type S3 with IsEncrypted true is stored as S3Encrypted, and FileSystem
        // becomes FileSystemEncrypted; any other type is kept as it is.
        if (newConfig.IsEncrypted)
            config.Type = newConfig.Type switch
            {
                StorageConfigurationType.S3 => StorageConfigurationType.S3Encrypted,
                StorageConfigurationType.FileSystem => StorageConfigurationType.FileSystemEncrypted,
                _ => newConfig.Type
            };

        // The returned DTO is built from the value Save hands back, not from the local object.
        var savedValue = _storageConfigurationRepository.Save(config);
        return new StorageConfigurationDto(savedValue);
    }

    /// <summary>
    /// Unlike AddConfiguration, Id comes from storageConfigId, and IsEnabled and OwnerId are taken
    /// from the DTO instead of being fixed.
    /// </summary>
    public StorageConfigurationDto UpdateConfiguration(long storageConfigId, UpdateStorageConfigurationDto config)
    {
        var validationResult = ValidateConfiguration(config);
        if (!validationResult.Success)
            throw new ApiException(ApiStatusCode.BadRequest, 51027, "Validation of storage configuration is failed.",
                validationResult.Details);

        var newConfig = new StorageConfiguration
        {
            Id = storageConfigId,
            Name = config.Name,
            Type = config.Type,
            Json = config.Type switch
            {
                StorageConfigurationType.S3 or StorageConfigurationType.S3Encrypted
                    => JsonConvert.SerializeObject(config.S3ConfigurationSettings),
                StorageConfigurationType.FileSystem or StorageConfigurationType.FileSystemEncrypted
                    => JsonConvert.SerializeObject(config.FsConfigurationSettings),
                _ => throw new ApiException(ApiStatusCode.BadRequest, 62002, "Unknown storage configuration type.")
            },
            IsEnabled = config.IsEnabled,
            OwnerId = config.OwnerId
        };
        // Applies the same promotion to the encrypted type as AddConfiguration.
        if (config.IsEncrypted)
            newConfig.Type = config.Type switch
            {
                StorageConfigurationType.S3 => StorageConfigurationType.S3Encrypted,
                StorageConfigurationType.FileSystem => StorageConfigurationType.FileSystemEncrypted,
                _ => config.Type
            };

        var savedValue = _storageConfigurationRepository.Save(newConfig);
        return new StorageConfigurationDto(savedValue);
    }

    /// <summary>
    /// Each configuration triggers its own ContainsFilesInStorage call, so listing N configurations
    /// costs one GetAll plus N file lookups.
    /// </summary>
    public ICollection<StorageConfigurationDto> GetAllConfigurations(StorageConfigurationRequest request)
    {
        return _storageConfigurationRepository.GetAll(request)
            .Select(config => new StorageConfigurationDto(config, _fileRepository.ContainsFilesInStorage(config.Id)))
            .ToList();
    }

    /// <summary>
    /// An unknown id is reported as BadRequest 51001 rather than as not found.
    /// </summary>
    public StorageConfigurationDto GetStorageConfigurationById(long storageConfigId)
    {
        var config = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId);
        if (config == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Storage configuration with id \"{storageConfigId}\" not found.");

        var storageIsNotEmpty = _fileRepository.ContainsFilesInStorage(config.Id);
        return new StorageConfigurationDto(config, storageIsNotEmpty);
    }

    /// <summary>
    /// Returns whatever the repository's Delete reports; no existence check or file check is made
    /// here.
    /// </summary>
    public bool DeleteStorageConfigurationById(long storageConfigId)
    {
        return _storageConfigurationRepository.Delete(storageConfigId);
    }


    /// <summary>
    /// Deletes the stored copies of files whose migration started from this storage. S3 types
    /// delete through the external storage service, file system types with a Host delete through
    /// the external API service, and file system types without one delete through the local file
    /// service. Local types do nothing. The migrated-file list is fetched before the configuration
    /// is checked, so an unknown id still throws 51001.
    /// </summary>
    public void ClearMigratedFilesByStorageId(long storageConfigId)
    {
        var migratedFiles = _migratedFilesRepository.GetByOriginStorageId(storageConfigId);
        var config = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId);
        if (config == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Storage configuration with id \"{storageConfigId}\" not found.");

        switch (config.Type)
        {
            case StorageConfigurationType.S3:
            case StorageConfigurationType.S3Encrypted:
                // The asynchronous factory call is waited on with .Result, which blocks the
                // calling thread.
                var persistSvc = _externalStorageFactory.GetAsync(storageConfigId).Result;
                foreach (var migratedFile in migratedFiles)
                {
                    // The external id is the SHA-1 hash of the id's invariant-culture string; for
                    // example, id 42 is hashed as "42".
                    var delReq = new PersistStorageRequest
                    {
                        StorageName = FileStorageConsts.DocDefault,
                        FileId = migratedFile.MigratedFileId.ToString(CultureInfo.InvariantCulture),
                        ExternalId = StringHelper.GetSha1Hash(
                            migratedFile.MigratedFileId.ToString(CultureInfo.InvariantCulture))
                    };

                    persistSvc.Delete(delReq);
                }

                break;
            case StorageConfigurationType.FileSystem:
            case StorageConfigurationType.FileSystemEncrypted:
                // A file system configuration counts as remote only when its Json deserializes and
                // has a non-blank Host.
                var fsConf = JsonConvert.DeserializeObject<ApiFsSettings>(config.Json);
                if (fsConf != null && !string.IsNullOrWhiteSpace(fsConf.Host))
                {
                    var persistSvcApi = _externalStorageFactory.GetAsync(storageConfigId).Result;
                    foreach (var migratedFile in migratedFiles)
                    {
                        // This request sets no StorageName, unlike the S3 branch.
                        var delReq = new PersistStorageRequest
                        {
                            FileId = migratedFile.MigratedFileId.ToString(CultureInfo.InvariantCulture),
                            ExternalId = StringHelper.GetSha1Hash(
                                migratedFile.MigratedFileId.ToString(CultureInfo.InvariantCulture))
                        };
                        persistSvcApi.Delete(delReq);
                    }

                    // Leaving the switch here skips the local deletion below.
                    break;
                }

                // The local file service is looked up by the configuration Name, so that name has
                // to match what the local factory knows.
                var localFileService = _fileLocalStorageFactory.Get(config.Name);
                foreach (var migratedFile in migratedFiles)
                {
                    localFileService.Delete(
                        migratedFile.MigratedFileId.ToString(CultureInfo.InvariantCulture));
                }

                break;
            // Local and unrecognised types have no migrated copies to remove.
            case StorageConfigurationType.Local:
            case StorageConfigurationType.LocalOld:
            default:
                break;
        }
    }

    /// <summary>
    /// The flag is saved first, and the non-empty check runs afterwards against the same id; a
    /// missing id throws 51001.
    /// </summary>
    public StorageConfigurationDto SetStorageConfigurationEnabledState(long storageConfigId, bool value)
    {
        var config = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId);
        if (config == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Couldn't find a configuration with id \"{storageConfigId}\"");

        config.IsEnabled = value;
        var savedValue = _storageConfigurationRepository.Save(config);
        var storageIsNotEmpty = _fileRepository.ContainsFilesInStorage(config.Id);
        return new StorageConfigurationDto(savedValue, storageIsNotEmpty);
    }

    /// <summary>
    /// Both configurations must exist. If the source already points at a task that is Queued or
    /// InProgress, that task is returned with zero counts and no new migration starts. A task that
    /// is completed, failed, cancelled or missing lets a new one start.
    /// </summary>
    public StorageMigrationInfoDto MigrateStorageFiles(long fromStorageConfigId, long toStorageConfigId)
    {
        var fromStorageConfig = _storageConfigurationRepository.GetStorageConfigurationById(fromStorageConfigId);
        if (fromStorageConfig == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Storage configuration with id \"{fromStorageConfigId}\" not found.");

        var toStorageConfig = _storageConfigurationRepository.GetStorageConfigurationById(toStorageConfigId);
        if (toStorageConfig == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Storage configuration with id \"{toStorageConfigId}\" not found.");

        if (fromStorageConfig.MigrationTaskId.HasValue)
        {
            var oldMigration = _taskRepository.Get(fromStorageConfig.MigrationTaskId.Value);
            if (oldMigration?.Status is UserTaskStatus.Queued or UserTaskStatus.InProgress)
                return new StorageMigrationInfoDto(oldMigration, fromStorageConfigId, 0, 0, Array.Empty<long>());
        }

        var msg = new MigrateStorageMessage
        {
            From = fromStorageConfig.Id,
            To = toStorageConfig.Id
        };
        var task = new UserTask
        {
            Type = UserTaskType.Migration,
            Status = UserTaskStatus.Queued,
            Json = JsonConvert.SerializeObject(msg)
        };
        // The task is saved before publishing so that its Id can be linked to the source
        // configuration; the message itself carries only the two storage ids.
        var savedTask = _taskRepository.Save(task);

        _busManager.Publish(msg);
        // This link is what GetMigrationStorageFilesInfo and CancelMigrationStorage read later.
        fromStorageConfig.MigrationTaskId = savedTask.Id;
        _storageConfigurationRepository.Save(fromStorageConfig);

        return new StorageMigrationInfoDto(savedTask, fromStorageConfigId, 0, 0, Array.Empty<long>());
    }

    /// <summary>
    /// With no migration task linked, it returns a placeholder task with Unknown status and 0
    /// percent instead of throwing.
    /// </summary>
    public StorageMigrationInfoDto GetMigrationStorageFilesInfo(long storageConfigId)
    {
        var storageConfig = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId);
        if (storageConfig == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Storage configuration with Id \"{storageConfigId}\" not found");

        if (storageConfig.MigrationTaskId == null)
            return new StorageMigrationInfoDto(new UserTask { Status = UserTaskStatus.Unknown, Percent = 0d },
                storageConfigId, 0, 0, Array.Empty<long>());

        var migrationTask = _taskRepository.Get(storageConfig.MigrationTaskId.Value);
        if (migrationTask == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Migration task with Id \"{storageConfig.MigrationTaskId.Value}\" not found");

        // Progress counts the child tasks of the migration task, and failed ones count toward
        // completion along with completed ones.
        var subTasks = _taskRepository.GetTasksByParentId(migrationTask.Id);
        var completedTasks = subTasks.Where(file => file.Status == UserTaskStatus.Completed).ToList();
        var failedTaskIds = subTasks.Where(file => file.Status == UserTaskStatus.Failed).Select(task => task.Id)
            .ToList();
        // With no subtasks the stored Percent is left unchanged, which also avoids dividing by
        // zero.
        if (subTasks.Count != 0)
        {
            // For example, with 10 subtasks, 6 completed and 1 failed, (6+1)/10*100 gives 70.00.
            // The rounded value is saved, so this read also writes to the task.
            var result = ((double)(completedTasks.Count + failedTaskIds.Count) / subTasks.Count) * 100;
            migrationTask.Percent = Math.Round(result, 2);
            _taskRepository.Save(migrationTask);
        }

        return new StorageMigrationInfoDto(migrationTask, storageConfigId, completedTasks.Count, failedTaskIds.Count,
            failedTaskIds);
    }

    /// <summary>
    /// Only the task status is set to Cancel, and MigrationTaskId stays set. A later
    /// MigrateStorageFiles therefore sees a non-active status and may start a new migration.
    /// </summary>
    public void CancelMigrationStorage(long storageConfigId)
    {
        var storageConfig = _storageConfigurationRepository.GetStorageConfigurationById(storageConfigId);
        if (storageConfig == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51001,
                $"Storage configuration with Id \"{storageConfigId}\" not found");

        // With no linked task there is nothing to cancel, and the call returns silently.
        if (storageConfig.MigrationTaskId == null)
            ////if there is no migrating tasks
            return;

        var task = _taskRepository.Get(storageConfig.MigrationTaskId.Value);
        if (task != null)
        {
            task.Status = UserTaskStatus.Cancel;
            _taskRepository.Save(task);
        }
    }


    /// <summary>
    /// A null config throws 51012. Name is checked before Type and the method returns at the first
    /// failure, so Details holds a single entry. Only the S3 and FileSystem types pass; S3Encrypted
    /// and FileSystemEncrypted fail with "Type".
    /// </summary>
    public ValidationStorageConfigurationResultDto ValidateConfiguration(AddStorageConfigurationDto config)
    {
        var fail = new List<string>();
        if (config == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51012);

        if (string.IsNullOrWhiteSpace(config.Name))
        {
            fail.Add("Name");
            return new ValidationStorageConfigurationResultDto(false, fail);
        }

        if (config.Type is not StorageConfigurationType.S3 and not StorageConfigurationType.FileSystem)
        {
            fail.Add("Type");
            return new ValidationStorageConfigurationResultDto(false, fail);
        }

        // The type-specific helper decides the final result from the matching settings object; the
        // S3 helper also receives the logger.
        return config.Type switch
        {
            StorageConfigurationType.S3 =>
                StorageConfigurationValidationHelper.ValidateS3Configuration(config.S3ConfigurationSettings, _logger),
            StorageConfigurationType.FileSystem =>
                StorageConfigurationValidationHelper.ValidateFsConfiguration(config.FsConfigurationSettings),
            _ => throw new ApiException(ApiStatusCode.BadRequest, 62002, "Unknown storage type")
        };
    }

    /// <summary>
    /// Applies the same rules in the same order to the update DTO as the add overload does.
    /// </summary>
    public ValidationStorageConfigurationResultDto ValidateConfiguration(UpdateStorageConfigurationDto config)
    {
        var fail = new List<string>();
        if (config == null)
            throw new ApiException(ApiStatusCode.BadRequest, 51012);

        if (string.IsNullOrWhiteSpace(config.Name))
        {
            fail.Add("Name");
            return new ValidationStorageConfigurationResultDto(false, fail);
        }

        if (config.Type is not StorageConfigurationType.S3 and not StorageConfigurationType.FileSystem)
        {
            fail.Add("Type");
            return new ValidationStorageConfigurationResultDto(false, fail);
        }

        return config.Type switch
        {
            StorageConfigurationType.S3 =>
                StorageConfigurationValidationHelper.ValidateS3Configuration(config.S3ConfigurationSettings, _logger),
            StorageConfigurationType.FileSystem =>
                StorageConfigurationValidationHelper.ValidateFsConfiguration(config.FsConfigurationSettings),
            _ => throw new ApiException(ApiStatusCode.BadRequest, 62002, "Unknown storage type")
        };
    }
}
