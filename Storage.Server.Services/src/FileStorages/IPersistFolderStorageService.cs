using Storage.Server.Contracts.UserTasks;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.FileStorages
{
    /// <summary>
    /// Сохранение и получение файлов для папок. Используется для файлов которые хранятся в PersistPath
    /// </summary>
    public interface IPersistFolderStorageService : ICommonPersistStorageService
    {
        /// <summary>
        /// Синхронзирует файл с хранилищем
        /// </summary>
        Task SyncFileAsync(UserTask task, FolderOriginalData folderOriginalData, Stream fileStream);

        /// <summary>
        /// Возвращает полное имя файла
        /// </summary>
        string GetFullFileName(long directoryId, long fileId, string storageName = null);

        /// <summary>
        /// Move file to PersistPath
        /// </summary>
        string Move(PersistFolderStorageRequest request);

        /// <summary>
        /// Copy file to the PersistPath
        /// </summary>
        string Copy(PersistFolderStorageRequest request);

        /// <summary>
        /// Сохраняет файл в PersistPath
        /// </summary>
        string Save(PersistFolderStorageRequest request);

        /// <summary>
        /// Получает контент файла
        /// </summary>
        byte[] Get(long directoryId, long fileId, string storageName = null);

        /// <summary>
        /// Конвертация из internalId в id
        /// </summary>
        string GetId(long internalId);
        
        /// <summary>
        /// Получает поток файла
        /// </summary>
        Stream GetStream(long directoryId, long fileId, string storageName = null);

        /// <summary>
        /// The CancellationToken comes before storageName here because storageName is optional
        /// (null by default) and optional parameters must come last.
        /// </summary>
        Task<Stream> GetStreamAsync(long directoryId, long fileId, CancellationToken cancellationToken, string storageName = null);

        /// <summary>
        /// Проверяет наличия файла
        /// </summary>
        bool IsExists(long directoryId, long fileId, string storageName = null);

        /// <summary>
        /// Удаляет файл из хранилища
        /// </summary>
        bool Delete(long directoryId, long fileId, string storageName = null);
    }
}
