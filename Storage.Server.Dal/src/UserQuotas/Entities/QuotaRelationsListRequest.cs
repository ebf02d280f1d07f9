using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.UserQuotas.Entities;

/// <summary>
/// Запрос на получение списка связей квот
/// </summary>
public sealed class QuotaRelationsListRequest : PagingRequestBase
{
    /// <summary>
    /// Id арендаторов
    /// </summary>
    public ICollection<int> CustomerIds { get; set; }

    /// <summary>
    /// Типы сущностей
    /// </summary>
    public List<EntityTypes> Types { get; set; }

    /// <summary>
    /// Строка поиска
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Id квот
    /// </summary>
    public List<long> QuotaIds { get; set; }

    /// <summary>
    /// Id пользователей
    /// </summary>
    public List<long> UserIds { get; set; }
}
