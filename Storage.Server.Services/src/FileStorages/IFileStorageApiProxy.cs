/*
 * Access to a file store: read a byte range from a long offset, check existence, save a stream,
 * map ids and get sizes. Several calls take a storage name.
 */
using System.IO;

namespace Storage.Server.Services.FileStorages
{
    public interface IFileStorageApiProxy
    {
        byte[] GetBytes(string id, long offset, int size, string name);
        byte[] GetBytes(string id, long offset, int size);
        bool IsExists(string id, string storageName);
        string GetExternalId(string id, string storageName);
        string Save(string id, Stream file, string storageName);
        string GetId(string id);
        int GetSize(string id, string storageName);
    }
}
