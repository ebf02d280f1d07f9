namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Запрос на получение информации о проектах по идентификаторам
/// </summary>
public sealed class ProjectIdsRequest
{
    /// <summary>
    /// Идентификаторы
    /// </summary>
    public ICollection<long>? Ids { get; set; }

    /// <summary>
    /// вывести удалённые проекты
    /// </summary>
    public bool IsDeleted { get; set; }
}
