using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Dal.Projects;

/// <summary>
/// Запрос на получение связей проекта с гибкими таблицами
/// </summary>
public sealed class ProjectFlexibleTableLinkRequest
{
    /// <summary>
    /// Id связей с гибкими таблицами
    /// </summary>
    public List<long> Ids { get; set; }

    /// <summary>
    /// Id гибких таблиц
    /// </summary>
    public List<long> TableIds { get; set; }

    /// <summary>
    /// Id проектов
    /// </summary>
    public List<long> ProjectIds { get; set; }

    /// <summary>
    /// Статус доступности
    /// </summary>
    public int? Status { get; set; }

    /// <summary>
    /// Список состояний проекта
    /// </summary>
    public List<ProjectState> States { get; set; }
}
