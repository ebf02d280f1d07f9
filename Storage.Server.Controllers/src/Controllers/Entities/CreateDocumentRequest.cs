using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Controllers.Entities;

/// <summary>
/// Запрос на создание документа
/// </summary>
public sealed class CreateDocumentRequest
{
    /// <summary>
    /// Идентификатор директории
    /// </summary>
    public long? DirectoryId { get; set; }

    /// <summary>
    /// Имя документа
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Тип MIME
    /// </summary>
    public string MimeType { get; set; }

    /// <summary>
    /// Доступен по ссылке
    /// </summary>
    public LinkItem AccessByLink { get; set; }

    /// <summary>
    /// Uid документа
    /// </summary>
    public string Uid { get; set; }
}
