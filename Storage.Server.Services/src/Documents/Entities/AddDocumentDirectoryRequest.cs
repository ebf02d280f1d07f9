using Storage.Server.Common;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// ParentId may be null, and in that case the new directory has no parent.
/// </summary>
public sealed class AddDocumentDirectoryRequest
{
    /// <summary>
    ///     Родительская директория, что может быть null
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    ///     Наименование директории
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Описание директории
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    ///     Уникальный идентификатор
    /// </summary>
    public string Uid { get; set; }

    /// <summary>
    ///     Цвет папки
    /// </summary>
    public string Color { get; set; }

    /// <summary>
    ///     Порядок в списке
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    ///     Тип директории
    /// </summary>
    public DirectoryType Type { get; set; }

    /// <summary>
    ///     Id иконки для директории
    /// </summary>
    public long? IconId { get; set; }

    /// <summary>
    ///     Идентификаторы ролей для этой директории
    /// </summary>
    public List<long> RoleIds { get; set; }

    /// <summary>
    ///     Идентификаторы пользователей для этой директории
    /// </summary>
    public List<long> UserIds { get; set; }

    /// <summary>
    ///     Отправить ли уведомление
    /// </summary>
    public bool SendNotification { get; set; }

    /// <summary>
    ///     Правило для использования прав доступа у директории
    /// </summary>
    public CopyRules? Rule { get; set; }
}
