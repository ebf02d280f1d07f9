using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов действий с документами
/// </summary>
public class DocumentUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Информация о документе
    /// </summary>
    public DocumentInfo Document { get; set; }

    /// <summary>
    /// Название после переименования
    /// </summary>
    public string NewName { get; set; }

    /// <summary>
    /// Удаляемый файл (для замены)
    /// </summary>
    public long? PrevFileId { get; set; }

    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public long? FileId { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Идентификатор папки, в которую перемещается или копируется документ
    /// </summary>
    public long? ToDirectoryId { get; set; }

    /// <summary>
    /// Имя папки, в которую перемещается или копируется документ
    /// </summary>
    public string ToDirectoryName { get; set; }

    /// <summary>
    /// Идентификатор нового (дублирующего/перемещаемого документа)
    /// </summary>
    public long? NewDocumentId { get; set; }

    /// <summary>
    /// Название выгружаемого архива с документами
    /// </summary>
    public string ArchiveName { get; set; }

    /// <summary>
    /// Идентификатор выгружаемого архива с документами
    /// </summary>
    public long? ArchiveId { get; set; }
}
