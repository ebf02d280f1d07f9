// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Gives the folder storage of a storage name.
namespace FileStorage.Core;

public interface IFolderStorageFactory
{
    /// <summary>A new storage object for the storage name.</summary>
    IFolderStorage Create(string storageName);

    /// <summary>The shared storage object for the storage name, created on first use.</summary>
    IFolderStorage Get(string storageName);
}
