using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Класс определяющий фильтры для получения документов
/// </summary>
public sealed class GetDocument:GetWithAccessRights
{
    /// <summary>
    /// Список идентификаторов
    /// </summary>
    public long[] Ids { get; set; }

    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public long? Id { get; set; }

    /// <summary>
    /// Идентификатор каталога
    /// </summary>
    public long? DirectoryId { get; set; }

    /// <summary>
    /// Список идентификаторов каталогов
    /// </summary>
    public long[] DirectoryIds { get; set; }

    /// <summary>
    /// Список идентификаторов файлов
    /// </summary>
    public long[] FileIds { get; set; }

    /// <summary>
    /// Тип каталога
    /// </summary>
    public DirectoryType? DirectoryType { get; set; }

    /// <summary>
    /// Типы каталогов для исключения из выборки (IN вместо OR). При отсутствии configurationModule
    /// добавляется дефолтный список спец.каталогов.
    /// </summary>
    public DirectoryType[] ExcludedDirectoryTypes { get; set; }

    /// <summary>
    /// Список корневых каталогов, что нужно скрыть
    /// </summary>
    public long[] ExcludedDirectoryRootIds { get; set; }

    /// <summary>
    /// Полнотекстовое совпадение текста с именем документа
    /// </summary>
    public string Like { get; set; }

    /// <summary>
    /// Смещение порядкового номера записи для выборки
    /// </summary>
    public long? Offset { get; set; }

    /// <summary>
    /// Количество извлекаемых записей
    /// </summary>
    public long? Size { get; set; }

    /// <summary>
    /// Идентификатор владельца записи
    /// </summary>
    public long? OwnerId { get; set; }

    /// <summary>
    /// Nullable; when null the sort direction is left to the query.
    /// </summary>
    public int? SortOrder { get; set; }

    /// <summary>
    /// Column name as a string; it is not checked against known fields here.
    /// </summary>
    public string SortField { get; set; }

    /// <summary>
    /// Тип файла
    /// </summary>
    public string MimeType { get; set; }

    /// <summary>
    /// Расширение файла
    /// </summary>
    public string Extension { get; set; }

    /// <summary>
    /// Все списки будут выдавать данные вне зависимости от прав на записи (для администраторов).
    /// Счетчики всегда прямые и показывают данные вне зависимости от AdminFlag.
    /// </summary>
    public bool IsAdmin { get; set; }

    /// <summary>
    /// Дополнительно учитывать скрытые документы и файлы (con-#10827726).
    /// Используется для инвентаризации хранилища: если файлы скрытых документов попадут в сборку файлов без метадаты,
    /// импорт в Couchbase зарегистрирует их как временные и запустит очистку вложений без привязки к документу.
    /// </summary>
    public bool IncludeHidden { get; set; }
}
