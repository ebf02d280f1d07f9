using System;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Удалённый документ
/// </summary>
public sealed class DeleteDocumentUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Идентификатор записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    /// Хэш
    /// </summary>
    public string Hash { get; set; }

    /// <summary>
    /// Название
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Индентификатор папки
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Дата создания записи
    /// </summary>
    public DateTime? Timestamp { get; set; }
    /// <summary>
    /// Дата изменения файла
    /// </summary>
    public DateTime? Date { get; set; }

    /// <summary>
    /// 0 - обычный файл, 1 - например срез в АСУПД
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// Тип документа
    /// </summary>
    public DocumentType Type { get; set; }
    /// <summary>
    /// Признак того, что документ помечен пользователем как избранный
    /// </summary>
    public long? Favorite { get; set; }

    /// <summary>
    /// Признак того, что пользователь открывал документ
    /// </summary>
    public long? Read { get; set; }

    /// <summary>
    /// Размер файла
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Владелец
    /// </summary>
    public long? OwnerId { get; set; }
    /// <summary>
    /// MIME тип
    /// </summary>
    public string MimeType { get; set; }
    /// <summary>
    /// Copies of the deleted document's alternative file ids and folder name, stored so the record
    /// can still be read after the document and folder are gone.
    /// </summary>
    public string OriginalMimeType { get; set; }
    public long? OriginalFileId { get; set; }
    public long? PreviewFileId { get; set; }
    public long? OfflineFileId { get; set; }
    public string DirectoryName { get; set; }
}
