using Storage.Server.Contracts;
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.UserActions.Entities;

/// <summary>
/// Запрос на получение действий пользователей
/// </summary>
public sealed class UserActionRequest
{
    /// <summary>
    /// Id пользователей
    /// </summary>
    public List<long> UserIds { get; set; }

    /// <summary>
    /// Id кодов типов действий
    /// </summary>
    public List<long> TypeCodeIds { get; set; }

    /// <summary>
    /// Типы действий
    /// </summary>
    public List<int> ActionTypes { get; set; }

    /// <summary>
    /// Типы сущностей
    /// </summary>
    public List<int> EntityTypes { get; set; }

    /// <summary>
    /// Id сущностей
    /// </summary>
    public List<long> EntityIds { get; set; }

    /// <summary>
    /// Дата начала
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Дата окончания
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Смещение
    /// </summary>
    public int? Offset { get; set; }

    /// <summary>
    /// Строка поиска
    /// </summary>
    public string Like { get; set; }

    /// <summary>
    /// Размер выборки
    /// </summary>
    public int? Size { get; set; }

    /// <summary>
    /// Id арендаторов
    /// </summary>
    public IEnumerable<int> CustomerIds { get; set; }

    /// <summary>
    /// Культура
    /// </summary>
    public string Culture { get; set; }

    /// <summary>
    /// Сортировка
    /// </summary>
    public SortMode SortMode { get; set; }
}
