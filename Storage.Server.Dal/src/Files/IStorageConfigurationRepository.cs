/*
 * Reads and writes storage configurations by id, by name and as the default. It offers an
 * asynchronous set of methods that take a CancellationToken and a synchronous set that does not.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IStorageConfigurationRepository
{
    /// <summary>
    /// The two sets overlap in pairs: GetDefaultAsync and GetDefaultStorageConfiguration, GetAsync
    /// and GetStorageConfigurationByName, GetStorageConfigurationByIdAsync and
    /// GetStorageConfigurationById, and SaveAsync and Save.
    /// </summary>
    Task<StorageConfiguration> GetDefaultAsync(CancellationToken cancellationToken = default);
    Task ResetDefault(long id, CancellationToken cancellationToken = default);
    Task<StorageConfiguration> GetAsync(string name, CancellationToken cancellationToken = default);
    Task<IEnumerable<StorageConfiguration>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<StorageConfiguration> GetStorageConfigurationByIdAsync(long storageConfigId, CancellationToken cancellationToken = default);
    Task<StorageConfiguration> SaveAsync(StorageConfiguration item, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetAll filters by a StorageConfigurationRequest, while GetAllAsync takes no filter. Delete
    /// reports with a bool.
    /// </summary>
    IEnumerable<StorageConfiguration> GetAll(StorageConfigurationRequest request);
    StorageConfiguration GetStorageConfigurationById(long storageConfigId);
    StorageConfiguration Save(StorageConfiguration configuration);
    bool Delete(long storageConfigId);
    StorageConfiguration GetStorageConfigurationByName(string storageConfigName);
    StorageConfiguration GetDefaultStorageConfiguration();
}
