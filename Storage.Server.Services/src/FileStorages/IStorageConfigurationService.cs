/*
 * Manages file storage configurations: adding, updating, enabling, listing, deleting and
 * validating them, and migrating files between storages. A migration runs from one configuration
 * id to another and returns a StorageMigrationInfoDto; per storage id it can then be inspected,
 * cancelled, or have its migrated files cleared.
 */
using Storage.Server.Dal.Files.Dto;
using Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;

namespace Storage.Server.Services.FileStorages
{
    public interface IStorageConfigurationService
    {
        /// <summary>
        /// Only adding takes an owner id; UpdateConfiguration does not.
        /// </summary>
        StorageConfigurationDto AddConfiguration(AddStorageConfigurationDto newConfig, long ownerId);
        
        StorageConfigurationDto UpdateConfiguration(long storageConfigId, UpdateStorageConfigurationDto config);
        
        /// <summary>
        /// Включает или выключает файловое хранилище
        /// </summary>
        StorageConfigurationDto SetStorageConfigurationEnabledState(long storageConfigId, bool value);

        ICollection<StorageConfigurationDto> GetAllConfigurations(StorageConfigurationRequest request);

        StorageConfigurationDto GetStorageConfigurationById(long storageConfigId);
        
        bool DeleteStorageConfigurationById(long storageConfigId);

        void ClearMigratedFilesByStorageId(long storageConfigId);

        StorageMigrationInfoDto GetMigrationStorageFilesInfo(long storageConfigId);

        StorageMigrationInfoDto MigrateStorageFiles(long fromStorageConfigId, long toStorageConfigId);

        void CancelMigrationStorage(long storageConfigId);

        /// <summary>
        /// The two validation overloads take the same DTO types as AddConfiguration and
        /// UpdateConfiguration.
        /// </summary>
        ValidationStorageConfigurationResultDto ValidateConfiguration(AddStorageConfigurationDto config);
        
        ValidationStorageConfigurationResultDto ValidateConfiguration(UpdateStorageConfigurationDto config);
    }
}
