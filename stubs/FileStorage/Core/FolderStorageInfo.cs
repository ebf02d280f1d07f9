// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Address of one file kept in folder storage.
namespace FileStorage.Core;

/// <summary>Where a file of a folder is kept: storage name, folder id and file id.</summary>
public sealed class FolderStorageInfo
{
    public string FolderId { get; set; }

    public string FileId { get; set; }

    public string StorageName { get; set; }
}
