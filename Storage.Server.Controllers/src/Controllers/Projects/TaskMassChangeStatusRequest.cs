using System.Collections.Generic;

namespace Storage.Server.Controllers.Controllers.Projects;

/// <summary>
/// Запрос массового изменения состояния задач
/// </summary>
public sealed class TaskMassChangeStatusRequest
{
    /// <summary>
    /// Идентификаторы задач
    /// </summary>
    public List<long> Ids { get; set; }

    /// <summary>
    /// Идентификатор статуса
    /// </summary>
    public long? Status { get; set; }
}
