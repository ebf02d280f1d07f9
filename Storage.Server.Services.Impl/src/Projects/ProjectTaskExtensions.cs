/*
 * Converts between the stored ProjectTask and the service-level ProjectTaskModel in both
 * directions. The forward mapping copies fields one by one, reduces performer records to distinct
 * user ids and turns the read marker into a flag. When a ProjectResultContainer is passed, it also
 * attaches that project's tree entry as Parent. The reverse mapping rebuilds performer records
 * from user ids and gives a missing State the value Active.
 */
using System.Linq;
using Storage.Server.Common;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects;

public static class ProjectTaskExtensions
{
    /// <summary>
    /// Without a container, Parent is left unset.
    /// </summary>
    public static ProjectTaskModel MapProjectTaskModel(this ProjectTask x) => x.MapProjectTaskModel(null);
    
    /// <summary>
    /// Performers with user ids 5, 5 and 7 become [5, 7]. A null performer list becomes an empty
    /// list rather than null, so callers can enumerate it without a check. WasRead keeps only
    /// whether ReadId is set, not its value.
    /// </summary>
    public static ProjectTaskModel MapProjectTaskModel(this ProjectTask x, ProjectResultContainer container)
    {
        var result = new ProjectTaskModel
        {
            Id = x.Id,
            TypeId = x.TypeId,
            AuthorId = x.AuthorId,
            ParentId = x.ParentId,
            Performers = x.Performers?.Select(f => f.UserId).Distinct().ToList() ?? [],
            PerformerId = x.PerformerId,
            PerformerRoleId = x.PerformerRoleId,
            Priority = x.Priority,
            Status = x.Status,
            ProjectId = x.ProjectId,
            Key = x.Key,
            Title = x.Title,
            Description = x.Description,
            SprintId = x.SprintId,
            Timestamp = x.Timestamp,
            Updated = x.Updated,
            Estimated = x.Estimated,
            TimeLeft = x.TimeLeft,
            TimeSpent = x.TimeSpent,
            HasLinks = x.HasLinks,
            HasAttributes = x.HasAttributes,
            HasAttachments = x.HasAttachments,
            DueDate = x.DueDate,
            StartDate = x.StartDate,
            EndDate = x.EndDate,
            Order = x.Order,
            ClosedDate = x.ClosedDate,
            HasChildren = x.HasChildren,
            State = x.State,
            WasRead = x.ReadId.HasValue,
            DeleteUserId = x.DeleteUserId,
        };

        // The tree is looked up by project id, not task id, so tasks of one project share the same
        // Parent.
        if (container?.Tree != null && container.Tree.TryGetValue(x.ProjectId, out var tree))
        {
            result.Parent = tree;
        }

        return result;
    }

    /// <summary>
    /// This reverse mapping does not set PerformerRoleId, HasChildren, ReadId or DeleteUserId.
    /// </summary>
    public static ProjectTask MapProjectTaskModel(this ProjectTaskModel x)
    {
        // Each user id becomes a performer record whose TaskId is the model's Id, so a model with
        // Id 0 yields records with TaskId 0. When FastAny finds no performers, Performers stays
        // null. A null State becomes ProjectState.Active.
        return new ProjectTask
        {
            Id = x.Id,
            TypeId = x.TypeId,
            AuthorId = x.AuthorId,
            ParentId = x.ParentId,
            Performers = x.Performers.FastAny() ? x.Performers.Select(y => new ProjectTaskUserPerformer { UserId = y, TaskId = x.Id }).ToList() : null,
            PerformerId = x.PerformerId,
            ProjectId = x.ProjectId,
            Priority = x.Priority,
            Status = x.Status,
            Title = x.Title,
            Key = x.Key,
            Description = x.Description,
            SprintId = x.SprintId,
            Timestamp = x.Timestamp,
            Updated = x.Updated,
            Estimated = x.Estimated,
            TimeLeft = x.TimeLeft,
            TimeSpent = x.TimeSpent,
            HasLinks = x.HasLinks,
            HasAttributes = x.HasAttributes,
            HasAttachments = x.HasAttachments,
            DueDate = x.DueDate,
            StartDate = x.StartDate,
            EndDate = x.EndDate,
            Order = x.Order,
            ClosedDate = x.ClosedDate,
            State = x.State ?? ProjectState.Active
        };
    }
}
