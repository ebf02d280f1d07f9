namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Тип запроса мапинга документа
/// </summary>
public enum MapDocumentRequestType
{
    /// <summary>
    /// Обычный мапинг, по умолчанию
    /// </summary>
    Default,

    /// <summary>
    /// Поиск
    /// </summary>
    Search,

    /// <summary>Mapping for a directory listing (004 DocumentService/DirectoryService of another version); a new value.</summary>
    Directories = 2
}
