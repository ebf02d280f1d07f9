namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A link between two tasks (blocks, duplicates...), as stored in "ProjectTaskLinks".
/// </summary>
public sealed class ProjectTaskLink
{
    public long Id { get; set; }
    public long FromId { get; set; }
    public long ToId { get; set; }
    public long ProjectId { get; set; }
    public ProjectTaskLinkType Type { get; set; }

    /// <summary>
    /// The task at FromId, filled on read (ProjectService.GetLinks); not stored.
    /// </summary>
    public ProjectTask? From { get; set; }

    /// <summary>
    /// The task at ToId, filled on read (ProjectService.GetLinks); not stored.
    /// </summary>
    public ProjectTask? To { get; set; }
}
