using Storage.Server.Contracts.UserTasks;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.FileStorages
{
    /// <summary>
    /// Сохранение и получение файлов. Используется для файлов которые хранятся в PersistPathS3
    /// </summary>
    public interface IPersistFileStorageServiceS3 : IPersistFileStorageService
    {
        /// <summary>
        /// Проверяет файл в старом хранилище (файловой системе)
        /// </summary>
        bool IsExistsOld(PersistStorageRequest request);

        /// <summary>
        /// Проверяет файл в PersistPathS3
        /// </summary>
        bool IsExists(PersistStorageRequest request);

        /// <summary>
        /// Async counterpart of IsExists. Like it, this checks PersistPathS3 and not the old
        /// file-system store that IsExistsOld covers.
        /// </summary>
        Task<bool> IsExistsAsync(PersistStorageRequest request, CancellationToken cancellationToken);
    }
}
