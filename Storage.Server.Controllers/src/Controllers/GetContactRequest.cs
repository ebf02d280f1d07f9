using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// Запрос контактов
/// </summary>
public sealed class GetContactRequest
{
    /// <summary>
    /// Строка запроса
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Полные имена
    /// </summary>
    public string[] Names { get; set; }

    /// <summary>
    /// Идентификаторы
    /// </summary>
    public List<long> Ids { get; set; }

    /// <summary>
    /// С какой записи читать
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Количество запрашиваемых
    /// </summary>
    public int Size { get; set; }

    /// <summary>
    /// Поле сортировки
    /// </summary>
    public UserSortField? SortOrderField { get; set; }

    /// <summary>
    /// Порядок сортировки
    /// </summary>
    public int? SortOrder { get; set; }
}
