using Storage.Server.Contracts.PermissionRoles;

namespace Storage.Server.Services.PermissionRoles.Entities;

/// <summary>
/// Роль разрешений
/// </summary>
public sealed class PermissionRoleDetails
{
    /// <summary>
    /// Индентификатор роли
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Тип
    /// </summary>
    public PermissionRoleType Type { get; set; }

    /// <summary>
    /// Коды разрешений
    /// </summary>
    public List<string> PermissionCodes { get; set; } = new(0);
}
