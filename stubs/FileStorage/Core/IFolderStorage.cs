// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Contract of a storage that keeps files grouped by folder.
using FileStorage.Core.Models;

namespace FileStorage.Core;

public interface IFolderStorage
{
    bool Exists(FolderStorageInfo info);

    /// <summary>Removes the file; returns false when there was none.</summary>
    bool Delete(FolderStorageInfo info);

    /// <summary>Writes the stream from its current position, replacing any earlier content.</summary>
    void Save(Stream stream, FolderStorageInfo info);

    /// <summary>Size in bytes, or -1 when the file does not exist.</summary>
    long GetSize(FolderStorageInfo info);

    /// <summary>The stored item (its stream is null when the file does not exist).</summary>
    StorageItem Get(FolderStorageInfo info);

    /// <summary>Full path of the file on disk (it may not exist yet).</summary>
    string GetFullFileName(FolderStorageInfo info);

    /// <summary>A readable, seekable stream, or null when the file does not exist.</summary>
    Stream GetStream(FolderStorageInfo info);
}
