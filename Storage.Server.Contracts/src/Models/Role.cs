using Storage.Server.Contracts.Entities;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary>
/// Роль исполнителя
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Api")]
public class Role
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Заказчик
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Тип
    /// </summary>
    public RoleType Type { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Идентификатор родителя
    /// </summary>
    public long? ParentId { get; set; }

    /// <summary> Внешний Id </summary>
    public string? ExternalId { get; set; }

    /// <summary>
    /// Родитель
    /// </summary>
    public Role? Parent { get; set; }

    /// <summary>
    /// Роли с правами на просмотр для текущей роли
    /// </summary>
    public List<RoleShortInfo>? ViewAccessRoles { get; set; }

    /// <summary> Дата создания записи (CreatedAt) </summary>
    public DateTime Timestamp { get; set; }

    /// <summary> Дата изменения записи (ChangedAt) </summary>
    public DateTime? ChangeDate { get; set; }

    /// <summary> Владелец записи </summary>
    public long? OwnerId { get; set; }

    /// <summary>
    /// Источник роли
    /// </summary>
    public ItemOrigin Origin { get; set; }

    /// <summary> Идентификатор роли прав </summary>
    public long? PermissionRoleId { get; set; }

    /// <summary> Роль прав </summary>
    public CatalogValue? PermissionRole { get; set; }

    /// <summary> Права роли на просмотр для текущей роли </summary>
    /// <remarks>Для обратной совместимости она хранится в поле "SelfViewAccess" типа BIT.</remarks>
    /// <example>1</example>
    public bool IsSelfViewAccess { get; set; }

    /// <summary>
    /// Получает список
    /// </summary>
    /// <returns>Роли с родителями.</returns>
    public List<Role> GetAll()
    {
        // The list starts with the role itself, so it always holds at least one element, and
        // parents follow in order from nearest to root.
        var list = new List<Role> { this };

        var parent = Parent;
        // The walk stops only at a null Parent; a cycle in the Parent links would loop forever and
        // keep growing the list, so the chain must be acyclic.
        while (parent is not null)
        {
            list.Add(parent);
            parent = parent.Parent;
        }

        return list;
    }
}

/// <summary>
/// Роль исполнителя с информацией о количестве
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class RoleWithCounter : Role
{
    /// <summary>
    /// Количество размещенных задач в разделе
    /// </summary>
    public int Count { get; set; }
}

/// <summary>
/// Роль исполнителя
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class RoleShortInfo
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string? Name { get; set; }
}
