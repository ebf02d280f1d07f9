// Stand-in for the outside FileStorage library (FileStorage.Contracts.DataContracts), which no registry serves.
// Address of one file in the folder store, as the service receives it.
using FileStorage.Core;

namespace FileStorage.Contracts.DataContracts.FileStorage.Requests;

public sealed class FolderFileRequest
{
    public string FolderId { get; set; }

    public string FileId { get; set; }

    public string StorageName { get; set; }

    /// <summary>The same address for the local folder storage.</summary>
    public FolderStorageInfo ToStorageInfo() => new() { FolderId = FolderId, FileId = FileId, StorageName = StorageName };
}
