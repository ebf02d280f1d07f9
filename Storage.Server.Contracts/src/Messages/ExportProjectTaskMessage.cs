using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;
using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Messages;

/// <summary>
/// Простая модель для создания файла с задачами проекта
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class ExportProjectTaskMessage
{
    /// <summary>
    /// Параметры запроса
    /// </summary>
    public ExportProjectTasksRequest Request { get; set; } = null!;

    /// <summary>
    /// Задача
    /// </summary>
    public UserTask Task { get; set; } = null!;
}
