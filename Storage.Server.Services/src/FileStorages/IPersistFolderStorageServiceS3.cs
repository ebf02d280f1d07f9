using Storage.Server.Contracts.UserTasks;
using System.IO;

namespace Storage.Server.Services.FileStorages
{
    /// <summary>
    /// Adds a Save overload that takes an explicit stream and an explicit dispose flag, plus
    /// IsExistsOld for the file-system store.
    /// </summary>
    public interface IPersistFolderStorageServiceS3 : IPersistFolderStorageService
    {
        /// <summary>
        /// Сохраняет файл в хранилище и возвращает полный путь файла 
        /// </summary>
        string Save(long directoryId, long fileId, Stream fileStream, string storageName, bool dispose);

        /// <summary>
        /// Проверяет файл в старом хранилище (файловой системе)
        /// </summary>
        bool IsExistsOld(long directoryId, long fileId, string storageName = null);
    }
}
