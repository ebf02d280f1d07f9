using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents;

/// <summary>
///     Ответ при запросе списка документов в текущей директории
/// </summary>
public sealed class DocumentDataModel
{
    /// <summary>
    ///     Id документа
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    ///     Id физического файла
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    ///     Оригинальный Id физического файла
    /// </summary>
    public long? OriginalFileId { get; set; }

    /// <summary>
    ///     Id физического файла превью
    /// </summary>
    public long? PreviewFileId { get; set; }

    /// <summary>
    ///     Id внутреннего пользователя, который является владельцем документа
    /// </summary>
    public long? OwnerId { get; set; }

    /// <summary>
    ///     Id пользователя который создал документ
    /// </summary>
    public long? AuthorId { get; set; }

    /// <summary>
    ///     URL аватарки владельца документа
    /// </summary>
    public string OwnerAvatar { get; set; }

    /// <summary>
    ///     URL аватарки автора документа
    /// </summary>
    public string AuthorAvatar { get; set; }

    /// <summary>
    ///     Имя документа
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Описание документа
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///     Id родительской директории
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    ///     Дата последнего изменения
    /// </summary>
    public DateTime? Timestamp { get; set; }

    /// <summary>
    ///     Дата документа
    /// </summary>
    public DateTime? Date { get; set; }

    /// <summary>
    ///     Статус документа
    /// </summary>
    public DocumentStatus Status { get; set; }

    /// <summary>
    ///     Тип документа
    /// </summary>
    public DocumentType Type { get; set; }

    /// <summary>
    ///     Признак избранныого документа
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    ///     Признак прочитанного документа
    /// </summary>
    public bool IsRead { get; set; }

    /// <summary>
    ///     Размер информации в байтах
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    ///     Размер файла документа в байтах
    /// </summary>
    public long TotalSize { get; set; }

    /// <summary>
    ///     Расширение документа
    /// </summary>
    public string MimeType { get; set; }

    /// <summary>
    ///     Расширение оригинала документа
    /// </summary>
    public string OriginalMimeType { get; set; }

    /// <summary>
    ///     Оффлайн файл
    /// </summary>
    public long? OfflineFileId { get; set; }

    /// <summary>
    ///     Список родителей
    /// </summary>
    public DirectoryShortParent Path { get; set; }

    /// <summary>
    ///     Документ доступен на основе доступа к структуре
    /// </summary>
    public bool IsShared { get; set; }

    /// <summary>
    ///     Тип доступа к данному элементу
    /// </summary>
    public AccessType AccessType { get; set; }

    /// <summary>
    ///     Доступные права пользователя
    /// </summary>
    public List<AccessType> AccessTypes { get; set; }

    /// <summary>
    ///     Признак зашифрованного документа
    /// </summary>
    public bool IsEncrypted { get; set; }

    /// <summary>
    ///     Требуется ли DLP-сканирование файла документа перед скачиванием.
    /// </summary>
    public bool DlpScanRequired { get; set; }

    /// <summary>
    ///     Тип статуса DLP-сканирования файла документа
    /// </summary>
    public DlpUploadStatus UploadDlpStatus { get; set; }

    /// <summary>
    ///     Доступ по прямой ссылки у документа включен
    /// </summary>
    public bool IsEnabledExternalLinks { get; set; }

    /// <summary>
    ///     Описание атрибута сортировки
    /// </summary>
    public string OrderedBy { get; set; }

    /// <summary>
    ///     Флаг что документ исключен пользователем
    /// </summary>
    public bool IsExcludedByUser { get; set; }

    /// <summary>
    ///     Флаг что документ скрыт пользователем
    /// </summary>
    public bool IsHiddenByUser { get; set; }
}
