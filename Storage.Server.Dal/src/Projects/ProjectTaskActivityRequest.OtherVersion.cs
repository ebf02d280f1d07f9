using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Dal.Projects;

/// <summary>
/// Запрос на получение последних действий по задачам
/// </summary>
public sealed class ProjectTaskActivityRequest
{
    /// <summary>
    /// Id действий
    /// </summary>
    public ICollection<long> Ids { get; set; }

    /// <summary>
    /// Id задачи
    /// </summary>
    public long TaskId { get; set; }

    /// <summary>
    /// Типы действий
    /// </summary>
    public List<int> Types { get; set; }

    /// <summary>
    /// Сортировка выборки по дате создания
    /// </summary>
    public SortMode SortOrder { get; set; } = SortMode.Ascending;

    /// <summary>
    /// Сотрудник
    /// </summary>
    public User User { get; set; }
}
