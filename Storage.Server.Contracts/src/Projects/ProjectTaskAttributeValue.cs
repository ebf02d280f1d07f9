namespace Storage.Server.Contracts.Projects;

/// <summary>
/// The value of an additional attribute on a task, as stored in "ProjectTaskAttributeValues",
/// read together with the attribute's name and kinds.
/// </summary>
public sealed class ProjectTaskAttributeValue
{
    public long Id { get; set; }
    public long TaskId { get; set; }
    public long AttributeId { get; set; }

    /// <summary>
    /// The value as text.
    /// </summary>
    public string? Value { get; set; }

    /// <summary>
    /// Attribute name.
    /// </summary>
    public string? Name { get; set; }

    public ProjectAttributeValueType ValueType { get; set; }
    public ProjectAttributeType? Type { get; set; }
}
