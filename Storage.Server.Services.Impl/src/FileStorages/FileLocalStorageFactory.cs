using FileStorage.Core;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// File storages keyed by string on the local disk, under the configured file storage root, plus
/// the shared temp directory.
/// </summary>
public sealed class FileLocalStorageFactory : LocalFileStorageFactory<string>, IFileLocalStorageFactory
{
    public string GetTempDir() => TempFileHelpers.GetTempDir();
}
