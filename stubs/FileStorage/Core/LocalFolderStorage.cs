// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Folder storage kept on the local disk: <root>/<storage name>/folders/<folder id>/<file id>.
using FileStorage.Core.Base;
using FileStorage.Core.Models;

namespace FileStorage.Core;

public class LocalFolderStorage : LocalStorageBase, IFolderStorage
{
    public LocalFolderStorage(string rootDirectory, string storageName)
        : base(Path.Combine(rootDirectory, ToSafeName(string.IsNullOrWhiteSpace(storageName) ? LocalFileStorageFactory<string>.DefaultStorageName : storageName), "folders"))
    {
    }

    public string GetFullFileName(FolderStorageInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        return Path.Combine(Directory, ToSafeName(info.FolderId), ToSafeName(info.FileId));
    }

    public bool Exists(FolderStorageInfo info) => File.Exists(GetFullFileName(info));

    public bool Delete(FolderStorageInfo info)
    {
        var path = GetFullFileName(info);
        var deleted = DeleteFile(path);
        var folder = Path.GetDirectoryName(path)!;
        // An emptied folder is removed as well.
        if (System.IO.Directory.Exists(folder) && !System.IO.Directory.EnumerateFileSystemEntries(folder).Any())
            System.IO.Directory.Delete(folder);
        return deleted;
    }

    public void Save(Stream stream, FolderStorageInfo info) => Write(stream, GetFullFileName(info));

    public long GetSize(FolderStorageInfo info)
    {
        var file = new FileInfo(GetFullFileName(info));
        return file.Exists ? file.Length : -1;
    }

    public Stream GetStream(FolderStorageInfo info) => OpenRead(GetFullFileName(info));

    public StorageItem Get(FolderStorageInfo info) => new() { Stream = GetStream(info) };
}
