using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Экспорт задач проекта
/// </summary>
public sealed class ExportProjectTasksRequest : GetProjectTaskRequest
{
    /// <summary>
    /// Формат выгрузки
    /// </summary>
    public string? ExportFormat { get; set; }

    /// <summary>
    /// Представление задач при выгрузке
    /// </summary>
    public long? CustomViewId { get; set; }
}
