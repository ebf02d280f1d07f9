// Stand-in for the outside FileStorage library (FileStorage.Core.Models), which no registry serves.
// One stored file as read back from a storage.
namespace FileStorage.Core.Models;

public sealed class StorageItem
{
    /// <summary>Content of the file, positioned at 0; null when the file does not exist.</summary>
    public Stream Stream { get; set; }
}
