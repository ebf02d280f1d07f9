using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Запрос генерации ярлыка документа
/// </summary>
public sealed class GenerateDocumentLabelRequest
{
    /// <summary>
    /// Идентификатор ярлыка (для UPSERT)
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Идентификатор исходного документа
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип документа
    /// </summary>
    public DocumentType Type { get; set; }

    /// <summary>
    /// Название ярлыка
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Идентификатор целевой директории
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; }
}

/// <summary>
/// Запрос генерации ярлыка веб-документа
/// </summary>
public sealed class GenerateWebLabelRequest
{
    /// <summary>
    /// Идентификатор ярлыка (для UPSERT)
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Ссылка на внешний ресурс
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Название ярлыка
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Идентификатор целевой директории
    /// </summary>
    public long DirectoryId { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; }
}
