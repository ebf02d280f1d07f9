namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Атрибут задачи
/// </summary>
public sealed class ProjectTaskAttribute
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Тип, какого типа значение у атрибута
    /// </summary>
    public ProjectAttributeValueType ValueType { get; set; }

    /// <summary>
    /// Хеш атрибута
    /// </summary>
    public string? Hash { get; set; }
    
    /// <summary>
    /// Тип атрибута - системный или кастомный
    /// </summary>
    public ProjectAttributeType? Type { get; set; }
}
