/*
 * Reads, reorders, updates and deletes field definitions in FlexibleTableFields, and maps a field
 * type to the value table that stores its values. GetTableByType returns names that entity queries
 * combine with FlexibleTableEntity under the alias fte. Each method opens its own connection, and
 * id lists go as a table parameter built by ToLongIds.
 */
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;

using Dapper;

namespace Storage.Server.Dal.Impl.FlexibleTables;

public sealed partial class FlexibleTableFieldRepository
{
    /// <summary>
    /// The fields with these ids; empty for no ids.
    /// </summary>
    public List<FlexibleTableField> GetIds(List<long> ids)
    {
        // No ids gives a new empty list without a query.
        if (!ids.FastAny())
        {
            return new List<FlexibleTableField>(0);
        }

        const string sql = "SELECT [Id],[Name],[Pattern],[Format],[TableId],[Type],[ViewType],[Order] FROM [dbo].[FlexibleTableFields] with(nolock) WHERE [Id] IN (SELECT [Id] FROM @ids)";

        using var con = GetConnection();
        return con.Query<FlexibleTableField>(sql, new { ids = ids.ToLongIds(x => x) }).ToList();
    }

    /// <summary>
    /// The value table that holds fields of this type, with its alias and the column expressions
    /// the entity queries use (entities under the alias fte).
    /// </summary>
    public TableByType GetTableByType(FlexibleTableFieldType type)
    {
        // The insert column list and the parameter prefix are the same for every type, so they are
        // set before the switch.
        var tableByType = new TableByType
        {
            EntityInsertFields = "[TableId], [FieldId], [EntityId], [Value]",
            ParamPrefix = "@"
        };

        // Only these five types are mapped; for any other type, Name and Alias keep whatever
        // TableByType starts with.
        switch (type)
        {
            case FlexibleTableFieldType.BigInt:
                tableByType.Name = "[dbo].[FlexibleFieldBigInt]";
                tableByType.Alias = "ffbi";
                break;
            case FlexibleTableFieldType.Boolean:
                tableByType.Name = "[dbo].[FlexibleFieldBit]";
                tableByType.Alias = "ffb";
                break;
            case FlexibleTableFieldType.Double:
                tableByType.Name = "[dbo].[FlexibleFieldFloat]";
                tableByType.Alias = "fff";
                break;
            case FlexibleTableFieldType.Int:
                tableByType.Name = "[dbo].[FlexibleFieldInt]";
                tableByType.Alias = "ffi";
                break;
            case FlexibleTableFieldType.String:
                tableByType.Name = "[dbo].[FlexibleFieldString]";
                tableByType.Alias = "ffs";
                break;
        }

        // Column names come from the alias, e.g. Int gives ffi.[EntityId], ffi.[FieldId] and
        // ffi.[Value], while IdField always points at the entity alias fte.
        tableByType.IdField = "fte.[Id]";
        tableByType.EntityIdField = tableByType.Alias + ".[EntityId]";
        tableByType.FieldId = tableByType.Alias + ".[FieldId]";
        tableByType.FieldValue = tableByType.Alias + ".[Value]";

        return tableByType;
    }

    /// <summary>
    /// Puts the field at <paramref name="order"/> in its table, moving the fields from that place
    /// on one down.
    /// </summary>
    public void UpdateTableFieldOrder(long id, long tableId, long order)
    {
        // This is the same shift-then-set as the entity order: fields at order or above move one
        // down, then this field takes order, and its old place is not closed up.
        const string sql = @"UPDATE [dbo].[FlexibleTableFields] SET [Order] = [Order] + 1 WHERE [TableId] = @TableId AND [Order] >= @Order;
                             UPDATE [dbo].[FlexibleTableFields] SET [Order] = @Order WHERE [Id] = @Id;";

        using var con = GetConnection();
        con.Execute(sql, new { Id = id, TableId = tableId, Order = order });
    }

    /// <summary>
    /// Writes name, pattern, format, view type and order of every field.
    /// </summary>
    public List<FlexibleTableField> Update(List<FlexibleTableField> items)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));

        const string sql = "UPDATE [dbo].[FlexibleTableFields] SET [Name] = @Name, [Pattern] = @Pattern, [Format] = @Format, [ViewType] = @ViewType, [Order] = @Order WHERE [Id] = @Id";

        using var con = GetConnection();
        // Runs one UPDATE per field on the shared connection, with no transaction around them.
        // TableId and Type are never written, and the same list comes back as passed.
        foreach (var item in items)
        {
            // ViewType is stored as its int value.
            con.Execute(sql, new { item.Id, item.Name, item.Pattern, item.Format, ViewType = (int)item.ViewType, item.Order });
        }

        return items;
    }

    /// <summary>
    /// Deletes the fields and every value stored in them.
    /// </summary>
    public void DeleteByIds(List<long> ids)
    {
        if (!ids.FastAny())
        {
            return;
        }

        // The field rows and their values in all six value tables, Date included, go in one batch;
        // values match on FieldId.
        const string sql = @"DELETE FROM [dbo].[FlexibleTableFields] WHERE [Id] IN (SELECT [Id] FROM @ids);
                             DELETE FROM [dbo].[FlexibleFieldBigInt] WHERE [FieldId] IN (SELECT [Id] FROM @ids);
                             DELETE FROM [dbo].[FlexibleFieldBit] WHERE [FieldId] IN (SELECT [Id] FROM @ids);
                             DELETE FROM [dbo].[FlexibleFieldDate] WHERE [FieldId] IN (SELECT [Id] FROM @ids);
                             DELETE FROM [dbo].[FlexibleFieldFloat] WHERE [FieldId] IN (SELECT [Id] FROM @ids);
                             DELETE FROM [dbo].[FlexibleFieldInt] WHERE [FieldId] IN (SELECT [Id] FROM @ids);
                             DELETE FROM [dbo].[FlexibleFieldString] WHERE [FieldId] IN (SELECT [Id] FROM @ids);";

        using var con = GetConnection();
        con.Execute(sql, new { ids = ids.ToLongIds(x => x) });
    }
}
