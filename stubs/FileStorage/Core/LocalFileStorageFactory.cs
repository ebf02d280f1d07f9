// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Gives local file storages under the configured root folder.
using System.Collections.Concurrent;

namespace FileStorage.Core;

public class LocalFileStorageFactory<TKey> : IFileStorageFactory<TKey>
{
    /// <summary>Folder name used when no storage name is given.</summary>
    public const string DefaultStorageName = "Default";

    private readonly ConcurrentDictionary<string, IFileStorage<TKey>> _storages = new(StringComparer.Ordinal);

    public LocalFileStorageFactory()
        : this(new FileStorageSettings())
    {
    }

    public LocalFileStorageFactory(FileStorageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        RootDirectory = settings.RootDirectory;
    }

    /// <summary>Folder under which the storages keep their files.</summary>
    protected string RootDirectory { get; }

    public IFileStorage<TKey> Create(string storageName) => new LocalFileStorage<TKey>(RootDirectory, storageName);

    public IFileStorage<TKey> Get(string storageName) => _storages.GetOrAdd(storageName ?? string.Empty, Create);
}
