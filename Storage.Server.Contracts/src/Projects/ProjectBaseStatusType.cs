namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Статус базового проекта
/// </summary>
public sealed class ProjectBaseStatusType
{
    /// <summary>
    /// Id
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; set; } = null!;
    
    /// <summary>
    /// Тип статуса
    /// </summary>
    public int Type { get; set; } // ProjectTaskStatusType
}
