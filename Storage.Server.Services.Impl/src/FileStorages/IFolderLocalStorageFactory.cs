/*
 * A folder storage factory that also exposes a temporary directory path.
 */
using FileStorage.Core;

namespace Storage.Server.Services.Impl.FileStorages;

public interface IFolderLocalStorageFactory : IFolderStorageFactory
{
    String GetTempDir();
}
