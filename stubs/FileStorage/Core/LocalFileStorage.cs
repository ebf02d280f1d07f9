// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// File storage kept on the local disk: <root>/<storage name>/files/<first two id chars>/<id>.
using System.Globalization;
using FileStorage.Core.Base;

namespace FileStorage.Core;

public class LocalFileStorage<TKey> : LocalStorageBase, IFileStorage<TKey>
{
    public LocalFileStorage(string rootDirectory, string storageName)
        : base(Path.Combine(rootDirectory, ToSafeName(string.IsNullOrWhiteSpace(storageName) ? LocalFileStorageFactory<TKey>.DefaultStorageName : storageName), "files"))
    {
    }

    private string GetFullFileName(TKey id)
    {
        var name = ToSafeName(Convert.ToString(id, CultureInfo.InvariantCulture));
        // Files are spread over sub-folders by the first two characters of the id.
        var bucket = name.Length >= 2 ? name[..2] : name;
        return Path.Combine(Directory, bucket, name);
    }

    public Stream GetStream(TKey id) => OpenRead(GetFullFileName(id));

    public bool Delete(TKey id) => DeleteFile(GetFullFileName(id));

    public void SaveStream(Stream stream, TKey id) => Write(stream, GetFullFileName(id));
}
