namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A task status of a project, a project template or a sprint, as stored in "ProjectStatuses".
/// Type is the kind of status (see <see cref="ProjectBaseStatusType"/>); IsDefault marks the
/// status new tasks of that kind get.
/// </summary>
public sealed class ProjectStatusType
{
    public long Id { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Owner of the status (project, template...), of <see cref="EntityType"/>.
    /// </summary>
    public long EntityId { get; set; }
    public EntityTypes EntityType { get; set; }

    public string? Color { get; set; }
    public string? Icon { get; set; }
    public long? IconId { get; set; }
    public long? ImageId { get; set; }
    public long Order { get; set; }

    /// <summary>
    /// Kind of the status.
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// Status of the template it was copied from.
    /// </summary>
    public long? PatternId { get; set; }

    public bool IsDefault { get; set; }
    public bool IsDeleted { get; set; }
}
