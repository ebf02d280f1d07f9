using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Controllers.Controllers.Projects;

/// <summary>
/// Запрос массового изменения сущностей проекта
/// </summary>
public sealed class ProjectMassChangeStatusRequest
{
    /// <summary>
    /// Запрос массового изменения состояний
    /// </summary>
    public List<ProjectMassChangeStatus> ChangeStatus { get; set; }
}

/// <summary>
/// Запрос массового изменения состояний
/// </summary>
public sealed class ProjectMassChangeStatus
{
    /// <summary>
    /// Идентификатор сущности
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes EntityType { get; set; }
    
    /// <summary>
    /// Состояние
    /// </summary>
    public ProjectState State { get; set; }
}
