// Stand-in for the outside FileStorage library (FileStorage.Core), which no registry serves.
// Contract of a storage that keeps files by id.
namespace FileStorage.Core;

public interface IFileStorage<TKey>
{
    /// <summary>A readable, seekable stream, or null when no file has the id.</summary>
    Stream GetStream(TKey id);

    /// <summary>Removes the file; returns false when there was none.</summary>
    bool Delete(TKey id);

    /// <summary>Writes the stream from its current position under the id, replacing earlier content.</summary>
    void SaveStream(Stream stream, TKey id);
}
