using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files
{
    /// <summary>
    /// Интерфейс репозитория документов
    /// </summary>
    public partial interface IDocumentRepository
    {
        /// <summary>
        /// Удаление версий файлов
        /// </summary>
        ICollection<DocumentVersion> DeleteVersions(long docId, IReadOnlyCollection<long> fileIds);

        /// <summary>
        /// Возвращает file_id версий, имеющих активный edit session.
        /// </summary>
        IReadOnlyCollection<long> GetVersionsInEditSession(long docId, IReadOnlyCollection<long> fileIds);

        /// <summary>
        /// Обновление Признак наличия общих документов
        /// </summary>
        /// <param name="ids">Список идентификаторов документов</param>
        /// <param name="hasShare">Признак наличия общих документов</param>
        void UpdateShare(List<long> ids, bool hasShare);

        /// <summary>
        /// Проставить признак наличия прав в базе
        /// </summary>
        /// <param name="ids">Список id документов</param>
        /// <param name="mark">Признак</param>
        void MarkHasRights(List<long> ids, bool mark);

        /// <summary>
        /// Измененить тип документа
        /// </summary>
        void ChangeType(long id, DocumentType type);

        /// <summary>
        /// Обновить размер папки
        /// </summary>
        /// <param name="id">Id папки</param>
        /// <param name="size">Размер папки</param>
        void UpdateDocumentSize(long id, long size);

        /// <summary>
        /// Получить список версий для файлов
        /// </summary>
        /// <param name="fileIds">Список id файлов</param>
        List<long> GetVersionsByFileIds(List<long> fileIds);

        /// <summary>
        /// Получить список версий для документа по id
        /// </summary>
        /// <param name="docId">id документа</param>
        List<DocumentVersion> GetVersions(long docId);

        /// <summary>
        /// fileId is nullable. count is also nullable, while offset is not.
        /// </summary>
        List<DocumentVersion> GetMainVersions(long docId, long? fileId, int offset, int? count);

        /// <summary>
        /// Связывает версию документа с его редакцией
        /// </summary>
        /// <param name="fileId">Id файла</param>
        /// <param name="docId">Id документа</param>
        /// <param name="revisionId">Id редакции</param>
        void LinkVersion(long fileId, long docId, long? revisionId);

        /// <summary>
        /// Необходимо от предыдущей версии открепить версии от этого файла
        /// и установить текущую версию на эту. Операция выполняется в рамках транкзации
        /// </summary>
        /// <param name="fileId">Id файла</param>
        /// <param name="docId">Id документа</param>
        void ChangeVersion(long fileId, long docId);

        /// <summary>
        /// Количество документов по группам
        /// </summary>
        /// <param name="request">Запрос</param>
        List<Counters> GetCountGroup(GetDocument request);

        /// <summary>
        /// Возвращает список документов папки
        /// </summary>
        /// <param name="directoryId">Id папки</param>
        List<DocumentInfo> GetShort(long directoryId);

        /// <summary>
        /// Получаем список документов, ушедших в корзину до даты истечения
        /// </summary>
        /// <param name="directoryId">Id папки</param>
        /// <param name="expirationDate">Дата истечения</param>
        /// <returns>Возвращает список документов</returns>
        List<long> GetExpiredIds(long directoryId, DateTime expirationDate);

        /// <summary>
        /// Возвращает информацию о документе
        /// </summary>
        /// <param name="id">Id документа</param>
        /// <returns>Возвращает документ</returns>
        DocumentInfo GetShortById(long id);

        /// <summary>
        /// Сохранить информацию о документе
        /// </summary>
        /// <param name="documentInfoCollection">Список документов</param>
        List<DocumentInfo> Save(List<DocumentInfo> documentInfoCollection, bool isTemporary = false);

        /// <summary>
        /// Получить информацию о прочтении документа пользователем
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="id">Id документа</param>
        /// <returns>Возвращает информацию о документе</returns>
        DocumentInfo GetUserReads(long userId, long id);

        /// <summary>
        /// Получить информацию о прочтении документа пользователем
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        /// <param name="ids">список id</param>
        /// <returns>Возвращает информацию о документах</returns>
        List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids);

        /// <summary>
        /// Возвращает список документов
        /// </summary>
        /// <param name="request">Запрос</param>
        Task<IEnumerable<DocumentInfo>> GetDocuments(GetDocument request);

        /// <summary>
        /// Поиск документов
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <returns>Список документов</returns>
        List<DocumentInfo> Search(GetDocument request);

        /// <summary>
        /// Возвращает список документов
        /// </summary>
        /// <param name="ids">Список Id Документов</param>
        List<DocumentInfo> GetShort(List<long> ids);

        /// <summary>
        /// Looks documents up by a list of hash values within one directory.
        /// </summary>
        List<DocumentInfo> GetShort(List<string> hash, long directoryId);

        /// <summary>
        /// Возвращает список документов
        /// </summary>
        /// <param name="offset">Начиная с какой записи</param>
        /// <param name="count">Сколько записи</param>
        List<DocumentInfo> GetShort(long offset, long count);

        /// <summary>
        /// Количество документов
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <returns>Количество документов</returns>
        Task<long> Count(GetDocument request);

        /// <summary>
        /// Количество документов поиска
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <returns>Количество документов</returns>
        long CountSearch(GetDocument request);

        /// <summary>
        /// Проверяет наличие документа в папке
        /// </summary>
        /// <param name="directoryId">Id папки</param>
        /// <param name="name">Имя</param>
        /// <returns>True - есть, False - нет</returns>
        bool IsExistsInDirectory(long directoryId, string name);

        /// <summary>
        /// Возвращает id документа в папке по имени
        /// </summary>
        /// <param name="directoryId">Id папки</param>
        /// <param name="name">Имя</param>
        /// <returns>Id документа или null</returns>
        long? GetIdByName(long directoryId, string name);

        /// <summary>
        /// Возвращает id документа в папке по имени без учёта регистра
        /// </summary>
        /// <param name="directoryId">Id папки</param>
        /// <param name="name">Имя</param>
        /// <returns>Id документа или null</returns>
        long? GetIdByNameIgnoreCase(long directoryId, string name);

        /// <summary>
        /// Возвращает id документа по id файла
        /// </summary>
        /// <param name="fileId">Id файла</param>
        /// <returns>Id документа</returns>
        long? GetDocumentIdByFileId(long fileId);

        /// <summary>
        /// Пакетно получает id документов по id файлов
        /// </summary>
        Dictionary<long, long?> GetDocumentIdsByFileIds(List<long> fileIds);

        /// <summary>
        /// Удаление документа
        /// </summary>
        /// <param name="id">Id документа</param>
        bool Delete(long id);

        /// <summary>
        /// Смена владельца документов
        /// </summary>
        /// <param name="ids">Список id документов</param>
        /// <param name="ownerId">Id нового владельца</param>
        void ChangeOwner(List<long> ids, long ownerId);

        /// <summary>
        /// Количество документов арендатора за период
        /// </summary>
        int GetDocumentsCount(int customerId, DateTime from, DateTime? to);

        /// <summary>
        /// Количество файлов арендатора за период
        /// </summary>
        int GetFilesCount(int customerId, DateTime from, DateTime? to);

        /// <summary>
        /// Возвращает список версий по кольцу ротаций
        /// </summary>
        /// <param name="docId">Id документа</param>
        /// <returns>Список версий</returns>
        List<DocumentVersion> GetRotationVersions(long docId);

        /// <summary>
        /// Удаление версий по кольцу ротаций
        /// </summary>
        /// <param name="docId">Id документа</param>
        /// <param name="fileIds">Ids файлов доступных для удаления</param>
        /// <returns>Id файлов версий документа</returns>
        ICollection<DocumentVersion> DeleteRotatedVersions(long docId, IReadOnlyCollection<long> fileIds);

        /// <summary>
        /// Возвращает один батч id документов, у которых есть версии
        /// редакций Editor (<c>revision_id IS NOT NULL</c>).
        /// </summary>
        /// <param name="afterDocumentId">
        /// Курсор: отдавать id строго больше этого значения.
        /// 0 — начать с самого первого документа.
        /// </param>
        /// <param name="batchSize">Максимум строк в батче.</param>
        /// <returns>
        /// id в пределах (<paramref name="afterDocumentId"/>, ∞), упорядоченные
        /// по возрастанию. Пустой список означает, что достигнут конец таблицы.
        /// </returns>
        /// <remarks>
        /// Возвращаем только id — тяжёлые поля (метаданные нескольких сотен
        /// редакций, описание) тянутся отдельно под каждый id последовательным
        /// вызовом <see cref="GetEditorVersions"/>.
        /// </remarks>
        IReadOnlyList<long> GetDocumentIdsWithHistory(long afterDocumentId, int batchSize);

        /// <summary>
        /// Установка превью документа
        /// </summary>
        void UpdatePreviewFileId(long id, long previewFileId);

        /// <summary>
        /// Перепись для превью для редактируемых документов
        /// </summary>
        long? ChangePreviewFileId(long fileId, long id);

        /// <summary>
        /// Возвращает признак наличия превью 
        /// </summary>
        bool HasFilePreview(long fileId);

        /// <summary>
        /// Возвращает список id уникальных владельцев документов в папке и все ее подпапках
        /// </summary>
        /// <param name="directoryId">Id папки</param>
        List<long> GetOwnerIdsInSubtree(long directoryId);

        /// <summary>
        /// Селектит версии Editor-документа (revision_id IS NULL) с пагинацией.
        /// </summary>
        /// <param name="docId">Id документа</param>
        /// <param name="totalCount">Кол-во всех Editor файлов</param>
        public List<DocumentVersion> GetEditorVersions(long docId, int offset, int count, out int totalCount)
        {
            // Default member. It loads every version of the document and filters in memory, so the
            // cost grows with the full history, not with the page size. Only rows with a null
            // RevisionId are kept.
            var query = GetVersions(docId)
                .Where(x => x.RevisionId.HasValue == false)
                .OrderByDescending(x => x.Number)
                .ToArray();

            // totalCount is taken before paging. For example, with 25 matching versions, offset 20
            // and count 10, the method returns 5 items and totalCount is 25.
            totalCount = query.Length;

            // Versions are ordered by Number descending, so the newest come first. A null Number
            // sorts last under the default nullable comparer.
            return query.Skip(offset)
                .Take(count)
                .ToList();
        }

        public DocumentVersion GetEditorVersion(long docId, long fileId)
        {
            // Returns null when the file is not a version of this document or when it has a
            // RevisionId.
            return GetVersions(docId).FirstOrDefault(x => x.FileId == fileId && x.RevisionId.HasValue == false);
        }

        public DocumentVersion GetPreviousEditorVersion(long docId, long number)
        {
            // Looks only for Number - 1. If that number is missing, for example 7 when asking from
            // 8, the result is null and the lookup does not step back further.
            return GetVersions(docId)
                .FirstOrDefault(x => x.RevisionId == null && x.Number == number - 1);
        }

        public bool TryCommitVersion(long docId, long expectedFileId, long newFileId, long size, DateTime date)
        {
            // This default always throws NotSupportedException. Callers get a result only from an
            // implementing class that provides its own version of the method.
            throw new NotSupportedException("Атомарная публикация версии не поддерживается текущей реализацией DAL");
        }

        public bool LinkChangesFile(long docId, long versionFileId, long changesFileId)
        {
            // This default always throws NotSupportedException, the same way as TryCommitVersion.
            throw new NotSupportedException("Пакеты изменений версий не поддерживаются текущей реализацией DAL");
        }

        public bool IsEditorHistoryFile(long docId, long fileId)
        {
            // A file matches when it is either the version file itself or that version's changes
            // file, and only versions with a null RevisionId are checked.
            return GetVersions(docId).Any(x =>
                x.RevisionId == null && (x.FileId == fileId || x.ChangesFileId == fileId));
        }
    }
}
