namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Сущность метки проекта
/// </summary>
public sealed class ProjectLabelEntity
{
    /// <summary>
    /// Идентификатор владельца
    /// </summary>
    public long OwnerId { get; set; }
    
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; set; } = null!;
    
    /// <summary>
    /// Цвет HEX
    /// </summary>
    public string Color { get; set; } = null!;

    /// <summary>
    /// Идентификатор проекта
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Порядок сортировки
    /// </summary>
    public int Order { get; set; }
}
