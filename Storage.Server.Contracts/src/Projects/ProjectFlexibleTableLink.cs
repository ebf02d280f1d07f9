namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Связь проекта и гибкой таблицы
/// </summary>
public sealed class ProjectFlexibleTableLink
{
    /// <summary>
    /// Id
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Id проекта
    /// </summary>
    public long ProjectId { get; set; }
    
    /// <summary>
    /// Owner id связи
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    /// Id таблицы
    /// </summary>
    public long TableId { get; set; }

    /// <summary>
    /// Режим доступа к таблице
    /// </summary>
    public AccessType AccessType { get; set; }

    /// <summary>
    /// Порядок добавления таблицы в список каждого проекта
    /// </summary>
    public long Order { get; set; }
    
    /// <summary>
    /// Состояние проекта
    /// </summary>
    public ProjectState State { get; set; }
}
