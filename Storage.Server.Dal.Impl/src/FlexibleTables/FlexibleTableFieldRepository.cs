/*
 * Reads and writes the field definitions of flexible tables, and counts FlexibleTableEntity rows.
 * GetByTable selects every field of one table. GetTotalCount builds a count query from optional
 * filters and joins that the caller supplies. Save inserts fields and fills in their ids.
 */
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;

using Dapper;

namespace Storage.Server.Dal.Impl.FlexibleTables;

public sealed partial class FlexibleTableFieldRepository : RepositoryBase, IFlexibleTableFieldRepository
{
    public FlexibleTableFieldRepository() : base(ConstsRepositories.StorageServerConnection) { }

    public List<FlexibleTableField> GetByTable(long tableId)
    {
        var param = new DynamicParameters();
        param.Add("@tableId", tableId);
        var conds = new List<string>();
        conds.Add("[TableId] = @tableId");

        var sql = $@"SELECT [Id],[Name],[Pattern],[Format],[TableId],[Type] FROM [dbo].[FlexibleTableFields]  {SqlHelper.GetWhere(conds)}";

        using var con = GetConnection();
        return con.Query<FlexibleTableField>(sql, param).ToList();
    }
    /// <summary>
    /// Each non-empty filter adds one clause, and the clauses are passed to SqlHelper.GetWhere.
    /// Each string in conditions must be a subquery that returns entity ids, because it is wrapped
    /// as fte.[Id] IN(...). The joins and param must use the fte alias and the parameter names that
    /// those strings reference.
    /// </summary>
    public long GetTotalCount(List<long> entityIds, List<string> conditions, List<long> tableIds, List<string>? joins, object param)
    {
        var wheres = new List<string>();
        if (entityIds.FastAny())
        {
            wheres.Add("fte.[Id] IN(" + string.Join(",", entityIds) + ")");
        }
        if (conditions.FastAny())
        {
            wheres.AddRange(conditions.Select(x => "fte.[Id] IN(" + x + ")"));
        }
        if (tableIds.FastAny())
        {
            wheres.Add("fte.[TableId] IN(" + string.Join(",", tableIds) + ")");
        }

        var add = string.Empty;
        if (joins != null)
        {
            add = string.Join(' ', joins);
        }
        var sql =
            $@"SELECT count(*) FROM [dbo].[FlexibleTableEntity] fte  {add} "
            + $@" {SqlHelper.GetWhere(wheres)} ";

        using var con = GetConnection();
        return con.ExecuteScalar<long>(sql, param);

    }

    public List<FlexibleTableField> Save(List<FlexibleTableField> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        using var con = GetConnection();
        foreach (var item in items)
        {
            // The INSERT runs only when no field with the same Name exists in the same table, and
            // the following SELECT returns the lowest Id with that Name and TableId, so saving a
            // duplicate gives the existing row's id instead of adding a row.
            item.Id = con.ExecuteScalar<long>(
             @" INSERT INTO [dbo].[FlexibleTableFields]  ([Name],[Pattern],[Format],[TableId],[Type]) SELECT @Name,@Pattern,@Format,@TableId,@Type WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[FlexibleTableFields] AS c  WHERE c.[Name]=@Name and c.[TableId]=@TableId);SELECT TOP 1 c.[Id] FROM [dbo].[FlexibleTableFields] AS c WHERE c.[Name]=@Name and c.[TableId]=@TableId ORDER BY c.[Id];",
            new
            {
                item.Name,
                item.Pattern,
                item.Format,
                item.TableId,
                item.Type
            });
        }
        return items;
    }
}
