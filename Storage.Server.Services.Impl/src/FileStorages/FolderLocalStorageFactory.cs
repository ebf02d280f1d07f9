using FileStorage.Core;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Folder storages on the local disk, under the configured file storage root, plus the shared
/// temp directory.
/// </summary>
public sealed class FolderLocalStorageFactory : LocalFolderStorageFactory, IFolderLocalStorageFactory
{
    public string GetTempDir() => TempFileHelpers.GetTempDir();
}
