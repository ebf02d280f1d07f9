/*
 * Compares two snapshots of a task property by property and returns one ChangeItem for each
 * property that differs, holding the old and new value. Each property is compared with its type's
 * != operator. The items follow the fixed order of the checks. The comparison of the Performers
 * collections is delegated to AddPerformersChange, which appends to the same list. When nothing
 * differs, the result is an empty list.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Services.Impl.Projects;

public sealed partial class ProjectService
{
    /// <summary>
    /// Both snapshots must be non-null; model is the new state and old is the state it is compared
    /// against.
    /// </summary>
    public List<ChangeItem> GetListChanges(ProjectTaskModel model, ProjectTaskModel old)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(old);

        var sets = new List<ChangeItem>();
        // The three flag properties come first, so their changes always lead the list when
        // present.
        if (old.HasAttachments != model.HasAttachments)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.HasAttachments)
            { OldValue = old.HasAttachments, NewValue = model.HasAttachments });
        }

        if (old.HasAttributes != model.HasAttributes)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.HasAttributes)
            { OldValue = old.HasAttributes, NewValue = model.HasAttributes });
        }

        if (old.HasLinks != model.HasLinks)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.HasLinks)
            { OldValue = old.HasLinks, NewValue = model.HasLinks });
        }

        // Key, Description and Title are compared directly, so any difference the type's !=
        // operator detects produces an entry with both values.
        if (old.Key != model.Key)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.Key)
            { OldValue = old.Key, NewValue = model.Key });
        }

        if (old.Description != model.Description)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.Description)
            { OldValue = old.Description, NewValue = model.Description });
        }

        if (old.Title != model.Title)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.Title)
            { OldValue = old.Title, NewValue = model.Title });
        }

        if (old.Status != model.Status)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.Status)
            { OldValue = old.Status, NewValue = model.Status });
        }

        // A move to another project shows up as a ProjectId entry, next to any ParentId entry
        // below.
        if (old.ProjectId != model.ProjectId)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.ProjectId)
            { OldValue = old.ProjectId, NewValue = model.ProjectId });
        }

        if (old.AuthorId != model.AuthorId)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.AuthorId)
            { OldValue = old.AuthorId, NewValue = model.AuthorId });
        }

        // Estimated, TimeLeft and TimeSpent are compared independently, so one edit that touches
        // all three yields three separate entries.
        if (old.Estimated != model.Estimated)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.Estimated)
            { OldValue = old.Estimated, NewValue = model.Estimated });
        }

        if (old.ParentId != model.ParentId)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.ParentId)
            { OldValue = old.ParentId, NewValue = model.ParentId });
        }

        // The Performers entries, if AddPerformersChange adds any, land between the ParentId and
        // PerformerId entries in the result order.
        AddPerformersChange(sets, old.Performers, model.Performers);

        // PerformerId is compared separately from the Performers collection, so one edit can
        // produce entries for both.
        if (old.PerformerId != model.PerformerId)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.PerformerId)
            { OldValue = old.PerformerId, NewValue = model.PerformerId });
        }

        if (old.Priority != model.Priority)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.Priority)
            { OldValue = old.Priority, NewValue = model.Priority });
        }

        if (old.SprintId != model.SprintId)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.SprintId)
            { OldValue = old.SprintId, NewValue = model.SprintId });
        }

        if (old.TimeLeft != model.TimeLeft)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.TimeLeft)
            { OldValue = old.TimeLeft, NewValue = model.TimeLeft });
        }

        if (old.TimeSpent != model.TimeSpent)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.TimeSpent)
            { OldValue = old.TimeSpent, NewValue = model.TimeSpent });
        }

        if (old.TypeId != model.TypeId)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.TypeId)
            { OldValue = old.TypeId, NewValue = model.TypeId });
        }

        // The three dates close the list and are compared exactly, so any difference the type's
        // operator sees counts as a change.
        if (old.DueDate != model.DueDate)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.DueDate)
            { OldValue = old.DueDate, NewValue = model.DueDate });
        }

        if (old.EndDate != model.EndDate)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.EndDate)
            { OldValue = old.EndDate, NewValue = model.EndDate });
        }

        if (old.StartDate != model.StartDate)
        {
            sets.Add(new ChangeItem(ProjectTaskActivityPropertyName.StartDate)
            { OldValue = old.StartDate, NewValue = model.StartDate });
        }

        // Example: if only Title changed from "A" to "B" and Priority from 1 to 2, the result
        // holds exactly two items, first Title and then Priority.
        return sets;
    }
}
