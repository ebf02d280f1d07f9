// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl), which no registry serves.
// Contract of the folder-store service that PersistFolderStorageService reaches through the service registry.
using FileStorage.Contracts.Rest.Impl.Responses;

namespace FileStorage.Contracts.Rest.Impl;

/// <summary>
/// Folder store addressed by outside ids (folder id, file id, storage name), all as text.
/// </summary>
public interface ITcpFolderStorageService
{
    /// <summary>The store's id for an outside id; the same outside id always gives the same store id.</summary>
    string GetIdByExternal(string externalId);

    /// <summary>Writes the stream from its current position as the file's content; version marks this write.</summary>
    FolderFileWriteResponse Write(string folderId, string fileId, string storageName, Stream stream, string version);

    /// <summary>The file's content, or null when the file does not exist.</summary>
    Stream GetStream(string folderId, string fileId, string storageName);

    bool IsExists(string folderId, string fileId, string storageName);

    /// <summary>Removes the file; returns false when there was none.</summary>
    bool Delete(string folderId, string fileId, string storageName);

    /// <summary>Size in bytes, or -1 when the file does not exist.</summary>
    long GetSize(string folderId, string fileId, string storageName);
}
