/*
 * Handles storage configurations through two method sets. The asynchronous set is cancellable and
 * addresses configurations by name. The synchronous set addresses them by id, name or request.
 * Both sets can fetch the default configuration and save one. ResetDefault takes an id, and Delete
 * reports its outcome as a bool.
 */
using Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Files;

public interface IStorageConfigurationRepository
{
    Task<StorageConfiguration> GetDefaultAsync(CancellationToken cancellationToken = default);
    Task ResetDefault(long id, CancellationToken cancellationToken = default);
    Task<StorageConfiguration> GetAsync(string name, CancellationToken cancellationToken = default);
    Task<IEnumerable<StorageConfiguration>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<StorageConfiguration> SaveAsync(StorageConfiguration item, CancellationToken cancellationToken = default);

    IEnumerable<StorageConfiguration> GetAll(StorageConfigurationRequest request);

    StorageConfiguration GetStorageConfigurationById(long storageConfigId);

    StorageConfiguration Save(StorageConfiguration configuration);

    bool Delete(long storageConfigId);

    StorageConfiguration GetStorageConfigurationByName(string storageConfigName);

    StorageConfiguration GetDefaultStorageConfiguration();
}
