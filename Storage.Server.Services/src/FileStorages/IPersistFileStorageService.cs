using Storage.Server.Contracts.UserTasks;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.FileStorages
{
    /// <summary>
    /// Сохранение и получение файлов. Используется для файлов которые хранятся в PersistPath
    /// </summary>
    public interface IPersistFileStorageService : ICommonPersistStorageService
    {
        /// <summary>
        /// Синхронзирует файл с хранилищем
        /// </summary>
        Task SyncFileAsync(UserTask task, FileOriginalData originalData, Stream fileStream);

        /// <summary>
        /// Сохраняет файл в PersistPath и используем internalId
        /// </summary>
        string SaveByInternalId(PersistStorageRequest request);

        /// <summary>
        /// Сохраняет файл в PersistPath
        /// </summary>
        string Save(PersistStorageRequest request);
        /// <summary>
        /// Получает контент файла
        /// </summary>
        byte[] Get(PersistStorageRequest request);
        /// <summary>
        /// Получает поток файла
        /// </summary>
        Stream GetStream(PersistStorageRequest request);

        /// <summary>
        /// Async counterpart of GetStream. The CancellationToken is required.
        /// </summary>
        Task<Stream> GetStreamAsync(PersistStorageRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Converts an internalId to the id form. Unlike GetId on the folder service, internalId
        /// here is a string.
        /// </summary>
        string GetId(string internalId);
        /// <summary>
        /// Удаляет файл из хранилища
        /// </summary>
        bool Delete(PersistStorageRequest request);
        /// <summary>
        /// Возвращает полное имя файла
        /// </summary>
        string GetFullFileName(PersistStorageRequest request);
    }
}
