/*
 * Resolves file and folder storage services by storage id, by user, by customer or by default,
 * each asynchronously with cancellation. ResetDefault is the only synchronous member.
 * SyncSingleFileAsync takes a file id and a storage id and returns a bool.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages;

public interface IExternalStorageFactory
{
    void ResetDefault();

    Task<IPersistFileStorageService> GetAsync(long? id, CancellationToken cancellationToken = default);

    Task<IPersistFileStorageService> GetDefaultAsync(CancellationToken cancellationToken = default);

    Task<IPersistFileStorageService> GetByUserAsync(User user, CancellationToken cancellationToken = default);

    Task<IPersistFileStorageService> GetByCustomerIdAsync(long customerId, CancellationToken cancellationToken = default);

    Task<IPersistFolderStorageService> GetFolderDefaultAsync(CancellationToken cancellationToken = default);

    Task<IPersistFolderStorageService> GetFolderByUserAsync(User user, CancellationToken cancellationToken = default);

    Task<IPersistFolderStorageService> GetFolderAsync(long? id, CancellationToken cancellationToken = default);

    Task<IPersistFolderStorageService> GetFolderForWriteAsync(long? id, CancellationToken cancellationToken = default);

    Task<bool> SyncSingleFileAsync(long fileId, long storageId, CancellationToken cancellationToken);
}
