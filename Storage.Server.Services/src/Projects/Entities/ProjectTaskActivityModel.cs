using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects.Entities;

/// <summary>
/// An entry of a task's activity (comment, change, attachment) as the client gets it.
/// </summary>
public sealed class ProjectTaskActivityModel
{
    public long Id { get; set; }
    public long AuthorId { get; set; }
    public long TaskId { get; set; }
    public long ProjectId { get; set; }
    /// <summary>
    /// Entry this one answers, for replies.
    /// </summary>
    public long? ParentId { get; set; }
    public string Description { get; set; }
    public ProjectTaskActivityType Type { get; set; }
    /// <summary>
    /// Details of the entry, parsed from its stored JSON; null when there are none.
    /// </summary>
    public object Json { get; set; }
    public bool HasAttachments { get; set; }
    public List<long> FileIds { get; set; }
    public DateTime Timestamp { get; set; }
    public DateTime? Updated { get; set; }

    /// <summary>
    /// Attachments of the entry, filled on read for entries flagged HasAttachments (ProjectService.Get).
    /// </summary>
    public List<ProjectAttachment> Attachments { get; set; }

    /// <summary>
    /// Users mentioned in the entry, filled on read (ProjectService.Get).
    /// </summary>
    public List<Storage.Server.Dal.Projects.ProjectTaskMention> Mentions { get; set; }
}
