using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Files.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Files
{
    /// <summary>
    /// Mixes sync and async overloads. The id-based Get and GetAsync return the stream together
    /// with its FileEntity as a tuple.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// Возвращает полное имя файла
        /// </summary>
        string GetPath(long fileId, long? dirId);

        /// <summary>
        /// Проверяет существует ли файл
        /// </summary>
        bool IsExists(long id);

        /// <summary>
        /// Обновляет владельца файлов
        /// </summary>
        void UpdateOwners(List<long> ids, long userId);

        /// <summary>
        /// Проверка прав на доступ к файлу
        /// </summary>
        /// <param name="id">Идентификатор файла</param>
        /// <param name="user">Пользователь</param>
        bool HasRights(long id, Contracts.Models.User user);

        /// <summary>
        /// Возвращает информацию по файлу
        /// </summary>
        FileEntity GetEntity(long id);

        /// <summary>
        /// Возвращает информацию по файлу
        /// </summary>
        Tuple<Stream, FileEntity> Get(long id);

        /// <summary>
        /// Async counterpart of Get(long), returning the same stream and entity pair.
        /// </summary>
        Task<Tuple<Stream, FileEntity>> GetAsync(long id, CancellationToken cancellationToken);

        Task<Stream> GetStreamAsync(long id, CancellationToken cancellationToken);

        Stream GetStream(long id);

        string GetBase64(long id);

        /// <summary>
        /// Returns a FileResult, unlike Get(long), which returns a stream and entity tuple.
        /// </summary>
        FileResult Get(DocumentInfo doc);

        FileResult GetByDocumentId(long id);

        FileEntity GetFileInfo(long id);

        /// <summary>
        /// Overload that resolves the file from a FileRequest instead of an id.
        /// </summary>
        FileEntity GetFileInfo(FileRequest request);

        FileResult GetByRequest(FileRequest request);

        /// <summary>
        /// Async counterpart of GetByRequest.
        /// </summary>
        Task<FileResult> GetAsync(FileRequest request);

        /// <summary>
        /// Перемещает файл из одной папки в другую
        /// </summary>
        void Move(long directoryId, long toDirectoryId, long fileId);

        /// <summary>
        /// Creates a copy under the given name in the target directory on behalf of the given user.
        /// </summary>
        FileEntity CopyToDirectory(long sourceFileId, long toDirectoryId, string name, Contracts.Models.User user);

        /// <summary>
        /// Сохраняет файл на диск или в S3
        /// </summary>
        FileEntity Save(SaveFileServiceRequest request);

        /// <summary>
        /// Выполняет поиск файлов по названию
        /// </summary>
        List<FileEntity> Search(string query);

        /// <summary>
        /// Возвращает список файлов
        /// </summary>
        PagingResult<FileDataModel> List(FileListRequest request);

        /// <summary>
        /// deleteEmailAttachments defaults to true and sessionContext to null. DeleteBatchAsync, by
        /// contrast, requires a session context.
        /// </summary>
        void Delete(List<long> fileIds, bool deleteEmailAttachments = true, ISessionContext sessionContext = null);

        /// <summary>
        /// Пакетное удаление файлов, блокировок и версий в одной транзакции
        /// </summary>
        Task DeleteBatchAsync(List<long> fileIds, ISessionContext sessionContext);

        /// <summary>
        /// Sets the status of a single file by id.
        /// </summary>
        void SetFileStatus(long fileId, FileStatus fileStatus);
    }
}
