using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A project task, as stored in "ProjectTasks". Id 0 marks a task not saved yet.
/// </summary>
public sealed class ProjectTask
{
    public long Id { get; set; }

    /// <summary>
    /// Task type (see the project's task types).
    /// </summary>
    public long TypeId { get; set; }

    public long AuthorId { get; set; }

    /// <summary>
    /// Parent task of a subtask.
    /// </summary>
    public long? ParentId { get; set; }

    public long? PerformerId { get; set; }
    public long? PerformerRoleId { get; set; }
    public List<ProjectTaskUserPerformer>? Performers { get; set; }

    /// <summary>
    /// <see cref="TaskPriority"/> as its number.
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// Key of the task within its project, for example "PRJ-12".
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// Task status of the project's workflow.
    /// </summary>
    public long? Status { get; set; }

    public ProjectState State { get; set; }
    public string Title { get; set; }
    public string? Description { get; set; }
    public long? SprintId { get; set; }
    public long ProjectId { get; set; }

    /// <summary>
    /// Root of the project tree the task belongs to.
    /// </summary>
    public long? RootProjectId { get; set; }

    public DateTime? Timestamp { get; set; }
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Time estimates, in the project's time units.
    /// </summary>
    public long? Estimated { get; set; }
    public long? TimeLeft { get; set; }
    public long? TimeSpent { get; set; }

    public bool HasLinks { get; set; }
    public bool HasAttributes { get; set; }
    public bool HasChildren { get; set; }
    public bool HasAttachments { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? ClosedDate { get; set; }

    /// <summary>
    /// Position of the task in its list.
    /// </summary>
    public long Order { get; set; }

    /// <summary>
    /// User who deleted the task, while it is deleted.
    /// </summary>
    public long? DeleteUserId { get; set; }

    /// <summary>
    /// Set when the requesting user has read the task.
    /// </summary>
    public long? ReadId { get; set; }

    /// <summary>
    /// The task is in the requesting user's favourites.
    /// </summary>
    public bool IsFavorite { get; set; }
}
