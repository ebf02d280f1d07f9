using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Services.Impl.Profiles;

/// <summary>
/// Запрос профильных пользователей с возможной сортировкой/фильтрацией
/// </summary>
public sealed class GetProfileUsersRequest : BasePagedRequest
{
    /// <summary>
    /// Поле для сортировки
    /// </summary>
    public ProfileSortField SortField { get; set; }

    /// <summary>
    /// Порядок сортировки
    /// </summary>
    public int? SortOrder { get; set; }

    /// <summary>
    /// Фильтры
    /// </summary>
    public Filters Filters { get; set; }

    /// <summary>
    /// Базовый адрес для формирования аватар
    /// </summary>
    public string ServerUrl { get; set; } = default!;

    /// <summary>
    /// Идентификаторы, которые нужно пропустить
    /// </summary>
    public List<long> SkipIds { get; set; } = default!;
}

/// <summary>
/// Фильтры
/// </summary>
public sealed class Filters
{
    /// <summary>
    /// Активные пользователи
    /// </summary>
    public List<long>? Active { get; set; }

    /// <summary>
    /// Роли
    /// </summary>
    public List<long>? Roles { get; set; }

    /// <summary>
    /// Подразделение
    /// </summary>
    public List<long>? Department { get; set; }

    /// <summary>
    /// поиск по email
    /// </summary>
    public List<long>? Email { get; set; }
}
