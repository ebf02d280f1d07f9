/*
 * Folder-level counterpart of FileOriginalData: it locates content by folder id and numeric file
 * id, with storage details, a machine key and the dispose and preserve-source flags.
 */
using FileStorage.Core;

namespace Storage.Server.Services.FileStorages;

public sealed class FolderOriginalData
{
    public long FolderId { get; set; }

    public long FileId { get; set; }

    public string StorageName { get; set; }
    public FolderStorageInfo StorageInfo { get; set; }

    public bool Dispose { get; set; }

    public bool PreserveSourceState { get; set; }
        
    public long? StorageId { get; set; }

    public string MachineKey { get; set; }
}
