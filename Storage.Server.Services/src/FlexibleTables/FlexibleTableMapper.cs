/*
 * Maps a data-layer FlexibleTable entity to a service-layer FlexibleTableModel through an
 * extension method.
 */
using Storage.Server.Services.FlexibleTables.Entities;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.FlexibleTables;

public static class FlexibleTableMapper
{
    public static FlexibleTableModel?  ToModel(this FlexibleTable? table)
    {
        // Null input returns null rather than throwing, so a missing entity maps to a missing
        // model.
        if (table == null)
        {
            return null;
        }

        // Every field is copied from the entity except ProjectIdsWithOrder, which is always set to
        // null.
        return new FlexibleTableModel
        {
            Id = table.Id,
            Name = table.Name,
            Description = table.Description,
            Color = table.Color,
            CustomerId = table.CustomerId,
            OwnerId = table.OwnerId,
            Type = table.Type,
            Status = table.Status,
            State = table.State,
            ProjectIdsWithOrder = null,
            AccessType = table.AccessType,
            DeleteUserId = table.DeleteUserId,
            Updated = table.Updated,
        };
    }
}
