using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

/// <summary>
///   Репозиторий для работы с документами, вложениями и их версиями.
/// </summary>
public interface IDocumentRepository
{
    /// <summary>
    ///   Записать / Перезаписать запись.
    /// </summary>
    /// <param name="documentInfo">Структура, описывающая объект репозитория с пользовательскими полями.</param>
    /// <param name="isTemporary">Признак временного хранения данных об объекте.</param>
    /// <returns></returns>
    public List<DocumentInfo> Save(List<DocumentInfo> documentInfoCollection, bool isTemporary = false);

    /// <summary>
    /// Short listing of documents in one directory.
    /// </summary>
    List<DocumentInfo> GetShort(long directoryId);

    DocumentInfo GetShortById(long id);

    /// <summary>
    ///   Получить документ с оценками, добавлениями в избранное и процента прочтения
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    DocumentInfo GetUserReads(long userId, long id);

    /// <summary>
    ///   Получить документы с оценками, добавлениями в избранное и процента прочтения
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids);

    /// <summary>
    ///   Выборка записей по произвольному запросу
    /// </summary>
    /// <param name="request">Dal-объект с фильтрами</param>
    /// <returns></returns>
    List<DocumentInfo> Get(GetDocument request);

    /// <summary>
    /// Получить документы по request-параметрам с полнотекстовым поиском.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    List<DocumentInfo> Search(GetDocument request);

    /// <summary>
    ///   Получить документы по идентификаторам
    /// </summary>
    /// <param name="ids">Идентификаторы документов</param>
    /// <returns></returns>
    List<DocumentInfo> GetShort(List<long> ids);

    /// <summary>
    /// Получить документы по списку hash, входящих в каталог directoryId
    /// </summary>
    /// <param name="hash"></param>
    /// <param name="directoryId"></param>
    /// <returns></returns>
    List<DocumentInfo> GetShort(List<string> hash, long directoryId);

    /// <summary>
    /// Получить последние версии документов в этом каталоге (ограничение на кол-во)
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    List<DocumentInfo> GetShort(long offset, long count);

    /// <summary>
    ///   Получить количество объектов репозитория по запросу
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    long Count(GetDocument request);

    /// <summary>
    /// Получить количество документов в выдаче полнотекстового поиска
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    long CountSearch(GetDocument request);

    /// <summary>
    /// Получить признак входжения документа с именем name в каталог directoryId
    /// </summary>
    /// <param name="directoryId"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    bool IsExistsInDirectory(long directoryId, string name);

    /// <summary>
    /// Returns null when no document with this name is in the directory.
    /// </summary>
    long? GetIdByName(long directoryId, string name);

    /// <summary>
    /// Returns null when the file is not attached to any document.
    /// </summary>
    long? GetDocumentIdByFileId(long fileId);

    /// <summary>
    /// Получить идентификаторы документов, к которым привязаны вложения с идентификаторами из переданного списка.
    /// </summary>
    /// <param name="fileIds">Идентификаторы вложений.</param>
    /// <returns>Словарь, где ключом является File.Id, а значением Document.Id.</returns>
    Dictionary<long, long?> GetDocumentIdsByFileIds(List<long> fileIds);

    /// <summary>
    /// Удалить Запись по идентификатору
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    bool Delete(long id);

    /// <summary>
    /// Изменить владельца у документов
    /// </summary>
    /// <param name="ids">Список идентификаторов документов.</param>
    /// <param name="ownerId">Идентификатор пользователя.</param>
    void ChangeOwner(List<long> ids, long ownerId);

    /// <summary>
    /// Получить количество создаваемых документов для периода дат
    /// </summary>
    /// <param name="customerId"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <returns></returns>
    public int GetDocumentsCount(int customerId, DateTime from, DateTime? to);

    /// <summary>
    /// Получить количество создаваемых документов для периода дат
    /// </summary>
    /// <param name="customerPrefix"></param>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <returns></returns>
    public int GetFilesCount(int customerId, DateTime from, DateTime? to);

    /// <summary>
    /// Функция удаления старых версий документа
    /// </summary>
    /// <param name="docId"></param>
    /// <param name="limit"></param>
    ICollection<DocumentVersion> DeleteOldVersions(long docId, int limit = 99);

    /// <summary>
    /// Обновить идентификатор превьюхи документа
    /// </summary>
    /// <param name="id">Идентификатор документа</param>
    /// <param name="previewFileId">Идентификатор файла</param>
    void UpdatePreviewFileId(long id, long previewFileId);

    /// <summary>
    /// Сменить превью по идентификатору файла
    /// </summary>
    /// <returns>Идентификатор превью, если оно было перезаписано</returns>
    long? ChangePreviewFileId(long fileId, long id);

    /// <summary>
    /// Проверка наличия связи с файлом
    /// </summary>
    /// <param name="fileId"></param>
    bool HasFilePreview(long fileId);

    /// <summary>
    /// Пометить записи как имеющие доступы
    /// </summary>
    /// <param name="ids"></param>
    void MarkHasRights(List<long> ids, bool mark);

    /// <summary>
    /// Получить версии документа для редактора упорядоченные по номеру
    /// </summary>
    /// <param name="docId"></param>
    /// <param name="offset"></param>
    /// <param name="count"></param>
    /// <param name="totalCount"></param>
    /// <returns></returns>
    public List<DocumentVersion> GetEditorVersions(long docId,
        int offset,
        int count,
        out int totalCount)
    {
        // Only versions without a RevisionId count as editor history; the total is taken before
        // paging so callers can page, e.g. 12 versions, offset 10, count 5 returns 2 with
        // totalCount 12.
        var versions = GetVersions(docId)
            .Where(x => !x.RevisionId.HasValue)
            .OrderByDescending(x => x.Number);
        // Count() and the later Skip/Take each enumerate the ordered query, so the sort runs twice
        // over the list that GetVersions returned once.
        totalCount = versions.Count();
        return versions.Skip(offset).Take(count).ToList();
    }

    /// <summary>
    /// Получить версию по идентификатору документа и файла
    /// </summary>
    /// <param name="docId"></param>
    /// <param name="fileId"></param>
    /// <returns></returns>
    public DocumentVersion GetEditorVersion(long docId, long fileId)
    {
        // Returns null when no editor version (RevisionId empty) holds this file, including when a
        // version with a RevisionId does.
        return GetVersions(docId)
            .FirstOrDefault(x => x.FileId == fileId && !x.RevisionId.HasValue);
    }

    /// <summary>
    /// Looks for the editor version numbered one below the given number; returns null for the first
    /// version or when that number is missing. A version with a null Number never matches.
    /// </summary>
    public DocumentVersion GetPreviousEditorVersion(long docId, long number) =>
        GetVersions(docId)
            .FirstOrDefault(x => !x.RevisionId.HasValue && x.Number == number - 1);

    /// <summary>
    /// Обновить размер документа
    /// </summary>
    /// <param name="id">Идентификатор документа</param>
    /// <param name="size">Новый размер</param>
    void UpdateDocumentSize(long id, long size);

    /// <summary>
    /// Изменить для файлов НЕ ПОСЛЕДНЕЙ версии RevisionId на NULL
    /// </summary>
    /// <param name="fileId"></param>
    /// <param name="docId"></param>
    void ChangeVersion(long fileId, long docId);

    /// <summary>
    /// Сменить тип документа. Например с обычного на шаблон. 
    /// </summary>
    /// <param name="id">Идентификтор документа/директории.</param>
    /// <param name="type">Тип.</param>
    void ChangeType(long id, DocumentType type);

    /// <summary>
    /// Обновить связь с версиями.
    /// </summary>
    /// <param name="fileId">Актуальный файл.</param>
    /// <param name="docId">Идентификатор документа.</param>
    /// <param name="revisionId">Идентификатор ревизии.</param>
    void LinkVersion(long fileId,
        long docId,
        long? revisionId);

    /// <summary>
    /// Получить список версий по идентификатору документа
    /// </summary>
    /// <param name="docId"></param>
    /// <returns></returns>
    List<DocumentVersion> GetVersions(long docId);

    /// <summary>
    /// Получить список версий документов по их идентификаторам файлов
    /// </summary>
    /// <param name="fileIds">Идентификаторы вложений</param>
    /// <returns></returns>
    List<long> GetVersionsByFileIds(List<long> fileIds);

    /// <summary>
    /// Обновить обычные флаги (шаринг, история)
    /// </summary>
    /// <param name="ids"></param>
    /// <param name="hasShare"></param>
    void UpdateShare(List<long> ids, bool hasShare);

    /// <summary>
    /// Удалить версии документов по файлам (удаление документов)
    /// </summary>
    /// <param name="fileIds"></param>
    /// <returns></returns>
    bool DeleteVersions(List<long> fileIds);

    /// <summary>
    /// Получить количество использования того или иного поля метадаты
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    List<Counters> GetCountGroup(GetDocument request);

    /// <summary>
    /// Атомарно публикует новую версию документа из вирутального файла.
    /// В одной транзакции помечает предыдущую версию при необходимости и создает новую запись версии с указанным номером.
    /// Если на момент старта транзакции последней версией считается не expectedFileId, публикация отменяется.
    /// </summary>
    public bool TryCommitVersion(long docId,
        long expectedFileId,
        long newFileId,
        long size,
        DateTime date)
    {
        // Default body always throws, so callers must catch NotSupportedException or use an
        // implementation that overrides it.
        throw new NotSupportedException("Атомарная публикация версии не поддерживается текущей реализацией DAL");
    }

    /// <summary>
    /// Прикрепляет файл пакета точечных изменений к версии документа.
    /// </summary>
    public bool LinkChangesFile(long docId,
        long versionFileId,
        long changesFileId)
    {
        // Default body always throws NotSupportedException unless an implementation overrides it.
        throw new NotSupportedException("Пакеты изменений версий не поддерживаются текущей реализацией DAL");
    }

    /// <summary>
    /// Проверяет, существует ли локальная запись истории редактора для указанного файла документа.
    /// </summary>
    bool IsEditorHistoryFile(long docId, long fileId)
    {
        // A file counts as editor history either as the version file itself or as its changes
        // package, but only on versions without a RevisionId.
        return GetVersions(docId)
            .Any(x => !x.RevisionId.HasValue && (x.FileId == fileId || x.ChangesFileId == fileId));
    }
}
