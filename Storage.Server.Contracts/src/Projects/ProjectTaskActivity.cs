using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Projects;

/// <summary>
/// An entry of a task's activity (comment, change, attachment...), as stored in
/// "ProjectTaskActivities". Json holds the entry's data, for example the list of changes.
/// </summary>
public sealed class ProjectTaskActivity
{
    public long Id { get; set; }
    public long TaskId { get; set; }
    public long ProjectId { get; set; }

    /// <summary>
    /// Entry this one answers (a comment on a comment).
    /// </summary>
    public long? ParentId { get; set; }

    public long AuthorId { get; set; }
    public ProjectTaskActivityType Type { get; set; }
    public string? Description { get; set; }
    public string? Json { get; set; }
    public bool HasAttachments { get; set; }
    public DateTime Timestamp { get; set; }
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Changed fields of a change entry.
    /// </summary>
    public List<ChangeItem>? ChangeItems { get; set; }

    /// <summary>
    /// Files attached to the entry.
    /// </summary>
    public List<long>? FileIds { get; set; }

    public List<ProjectAttachment>? Attachments { get; set; }

    /// <summary>
    /// Users mentioned in the entry.
    /// </summary>
    public List<long>? MentionIds { get; set; }
}
