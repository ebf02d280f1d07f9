// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Gives the file storage of a storage name.
namespace FileStorage.Core;

public interface IFileStorageFactory<TKey>
{
    /// <summary>A new storage object for the storage name.</summary>
    IFileStorage<TKey> Create(string storageName);

    /// <summary>The shared storage object for the storage name, created on first use.</summary>
    IFileStorage<TKey> Get(string storageName);
}
