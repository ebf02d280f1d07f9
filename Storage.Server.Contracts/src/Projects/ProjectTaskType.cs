namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A task type of a project (or a default one when ProjectId is null), as stored in
/// "ProjectTaskTypes".
/// </summary>
public sealed class ProjectTaskType
{
    public long Id { get; set; }
    public string Name { get; set; }
    public long? ProjectId { get; set; }
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public long? IconId { get; set; }
    public long? ImageId { get; set; }

    /// <summary>
    /// Kind of the task type.
    /// </summary>
    public EProjectTaskType Type { get; set; }

    public long Order { get; set; }

    /// <summary>
    /// Type of the template it was copied from.
    /// </summary>
    public long? PatternId { get; set; }

    public bool IsDeleted { get; set; }

    /// <summary>
    /// The type's image as base64, filled on read (ProjectService.GetTypes); not stored.
    /// </summary>
    public string? ImageBase64 { get; set; }
}
