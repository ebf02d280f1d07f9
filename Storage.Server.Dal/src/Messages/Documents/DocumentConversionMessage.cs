using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Messages.Documents;

/// <summary>
/// Queue message for creating a document from a file and sharing it. AccessModifier applies to both
/// UserIds and RoleIds; either list may be null.
/// </summary>
public sealed class DocumentConversionMessage
{
    /// <summary>
    /// Информация о создаваемом документе
    /// </summary>
    public DocumentInfo Document { get; set; }

    /// <summary>
    /// Id фала (для чтения)
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    /// Id организации
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>
    /// Id пользователей для шаринга (<see cref="AccessModifier"/> связана со списком UserIds и RoleIds)
    /// </summary>
    public List<long>? UserIds { get; set; }

    /// <summary>
    /// Id текущего пользователя
    /// </summary>
    public long UserId { get; set; }

    /// <summary>
    /// Id ролей для шаринга (<see cref="AccessModifier"/> связана со списком UserIds и RoleIds)
    /// </summary>
    public List<long>? RoleIds { get; set; }

    /// <summary>
    /// Модификатор доступа на шаринг
    /// </summary>
    public FileAccessModifier AccessModifier { get; set; }

    /// <summary>
    /// Уровень доступа ШЗ
    /// </summary>
    public AccessType AccessType { get; set; }
}
