#region using

using Storage.Server.Contracts.Filters;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Services.Common;

#endregion

namespace Storage.Server.Services.Impl.Profiles;

/// <summary>
/// Запрос на получение списка профилей пользователей
/// </summary>
public sealed class GetProfileUsersRequest : BasePagedRequest
{
    /// <summary>
    /// Поле сортировки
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
    /// Адрес сервера
    /// </summary>
    public string ServerUrl { get; set; }
    
    /// <summary>
    /// Идентификаторы для исключения из результатов
    /// </summary>
    public List<long> SkipIds { get; set; }
}

/// <summary>
/// Фильтры для запроса профилей пользователей
/// </summary>
public sealed class Filters
{
    /// <summary>
    /// Фильтр по статусу активности
    /// </summary>
    public List<long> Active { get; set; }
    
    /// <summary>
    /// Фильтр по ролям
    /// </summary>
    public List<long> Roles { get; set; }
    
    /// <summary>
    /// Фильтр по подразделениям
    /// </summary>
    public List<long> Department { get; set; }
    
    /// <summary>
    /// Фильтр по email
    /// </summary>
    public List<long> Email { get; set; }
}
