using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Export;

/// <summary>
/// Представление роли для экспорта.
/// </summary>
public sealed class ExportRole
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Название
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Тип группы ролей.
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary>
    /// Владелец. null - глобальный.
    /// </summary>
    public long? OwnerId { get; set; }

    /// <summary>
    /// Тип роли.
    /// </summary>
    public RoleType Type { get; set; }

    /// <summary>
    /// Организация.
    /// </summary>
    public ExportCustomer Customer { get; set; }

    /// <summary>
    /// Создает экземпляр класса <see cref="ExportRole"/>.
    /// </summary>
    public ExportRole()
    {
    }
}
