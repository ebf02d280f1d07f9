namespace Storage.Server.Dal.Files.Entities;

/// <summary>
/// Версия документа
/// </summary>
public sealed class DocumentVersion
{
    /// <summary>
    /// Идентификатор версии, не бизнес-сущность.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Вложение с версией
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    /// Номер версии
    /// </summary>
    public long? Number { get; set; }

    /// <summary>
    /// Файл пакета точечных изменений для истории редактора
    /// </summary>
    public long? ChangesFileId { get; set; }

    /// <summary>
    /// Размер вложения.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Идентификатор пользователя - владелец документа.
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// Дата создания версии.
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Идентификатор файла текущей версии
    /// </summary>
    public long CurrentFileId { get; set; }

    /// <summary>
    /// Идентификатор ревизии CouchDB
    /// </summary>
    public long? RevisionId { get; set; }

    /// <summary>
    /// Это текущая версия
    /// </summary>
    public bool IsCurrent => CurrentFileId == FileId;
}
