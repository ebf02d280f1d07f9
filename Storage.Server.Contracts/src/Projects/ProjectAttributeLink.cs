namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Связи атрибутов проектов
/// </summary>
public sealed class ProjectAttributeLink
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Идентификатор проекта
    /// </summary>
    public long ProjectId { get; set; }
    
    /// <summary>
    /// Идентификатор атрибута
    /// </summary>
    public long AttributeId { get; set; }
    
    /// <summary>
    /// Картинка
    /// </summary>
    public long? ImageId { get; set; }
    
    /// <summary>
    /// Порядок сортировки
    /// </summary>
    public int Order { get; set; }
    
    /// <summary>
    /// Свойства атрибутов
    /// </summary>
    public List<ProjectAttributeLinkValue>? Values { get; set; }
    
    /// <summary>
    /// Свойства атрибутов
    /// </summary>
    public string? ValuesJson { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Тип, какого типа значение у атрибута
    /// </summary>
    public ProjectAttributeValueType ValueType { get; set; }

    /// <summary>
    /// Тип атрибута - системный или кастомный
    /// </summary>
    public ProjectAttributeType? Type { get; set; }
}

/// <summary>
/// Свойства атрибута
/// </summary>
public sealed class ProjectAttributeLinkValue
{
    /// <summary>
    /// Идентификатор
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Цвет
    /// </summary>
    public string? Color { get; set; }
    
    /// <summary>
    /// Значение
    /// </summary>
    public string? Value { get; set; }
    
    /// <summary>
    /// Картинка
    /// </summary>
    public long? ImageId { get; set; }

    /// <summary>
    /// Copies the project id of the owning link, so a value can be handled without its parent.
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Copies the attribute id of the owning link, for the same reason as ProjectId.
    /// </summary>
    public long AttributeId { get; set; }

    /// <summary>
    /// Sort position among the values of one attribute, separate from the link's own Order.
    /// </summary>
    public int Order { get; set; }
}
