using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов загрузки документов
/// </summary>
public sealed class UploadDocumentUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Данные запроса на загрузку
    /// </summary>
    public object Request { get; set; }

    /// <summary>
    /// Идентификатор загруженного файла
    /// </summary>
    public long? FileId { get; set; }


    /// <summary>
    /// Удаляемый файл (для замены)
    /// </summary>
    public long? ExitstFileId { get; set; }

    /// <summary>
    /// Данные документа
    /// </summary>
    public DocumentInfo Document { get; set; }

    /// <summary>
    /// Идентификатор папки в которую загружается документ
    /// </summary>
    public long? DirectoryId { get; set; }

    /// <summary>
    /// Название папки в которую загружается документ
    /// </summary>
    public string DirectoryName { get; set; }
}
