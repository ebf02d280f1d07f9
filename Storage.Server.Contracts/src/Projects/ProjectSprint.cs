using System;

namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A sprint (stage) of a project, as stored in "ProjectSprints".
/// </summary>
public sealed class ProjectSprint
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Color { get; set; }
    public long AuthorId { get; set; }

    /// <summary>
    /// Project the sprint belongs to.
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Root of the project tree the sprint belongs to.
    /// </summary>
    public long? RootProjectId { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public ProjectSprintStatus Status { get; set; }
    public ProjectSprintType Type { get; set; }
    public ProjectState? State { get; set; }
    public ProjectFlags Flags { get; set; }

    /// <summary>
    /// Position of the sprint within its project.
    /// </summary>
    public long? Order { get; set; }

    public DateTime? Updated { get; set; }
    public DateTime? Timestamp { get; set; }

    /// <summary>
    /// User who deleted the sprint, while it is deleted.
    /// </summary>
    public long? DeleteUserId { get; set; }

    /// <summary>
    /// The sprint is in the requesting user's favourites.
    /// </summary>
    public bool IsFavorite { get; set; }
}
