// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Gives local folder storages under the configured root folder.
using System.Collections.Concurrent;

namespace FileStorage.Core;

public class LocalFolderStorageFactory : IFolderStorageFactory
{
    private readonly ConcurrentDictionary<string, IFolderStorage> _storages = new(StringComparer.Ordinal);

    public LocalFolderStorageFactory()
        : this(new FileStorageSettings())
    {
    }

    public LocalFolderStorageFactory(FileStorageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        RootDirectory = settings.RootDirectory;
    }

    /// <summary>Folder under which the storages keep their files.</summary>
    protected string RootDirectory { get; }

    public IFolderStorage Create(string storageName) => new LocalFolderStorage(RootDirectory, storageName);

    public IFolderStorage Get(string storageName) => _storages.GetOrAdd(storageName ?? string.Empty, Create);
}
