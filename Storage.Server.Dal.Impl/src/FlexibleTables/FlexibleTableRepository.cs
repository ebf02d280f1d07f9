/*
 * Reads and inserts flexible table definitions in the FlexibleTables table. Get takes either a
 * list of ids, returning an empty list without a query when the list is empty, or a request whose
 * optional filters GetCondition turns into a WHERE clause. Save inserts one table and writes the
 * returned identity into item.Id.
 */
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;

using Dapper;

namespace Storage.Server.Dal.Impl.FlexibleTables;

public sealed partial class FlexibleTableRepository : RepositoryBase, IFlexibleTableRepository
{
    public FlexibleTableRepository() : base(ConstsRepositories.StorageServerConnection) { }

    public List<FlexibleTable> Get(List<long> ids)
    {
        if (ids.Count == 0)
            return new List<FlexibleTable>();
        var sql = $@"SELECT [Id],[Name],[CustomerId],[Description],[OwnerId],[Type],[Status] FROM [dbo].[FlexibleTables] WHERE [Id] IN (" + string.Join(',', ids) + ");";

        using var con = GetConnection();
        return con.Query<FlexibleTable>(sql).ToList();
    }
    public List<FlexibleTable> Get(FlexibleTableRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var param = new DynamicParameters();
        var whers = GetCondition(request, param);

        var sql = $@"SELECT [Id],[Name],[CustomerId],[Description],[OwnerId],[Type],[Status] FROM [dbo].[FlexibleTables] " + whers + ";";

        using var con = GetConnection();
        return con.Query<FlexibleTable>(sql, param).ToList();
    }
    private static string GetCondition(FlexibleTableRequest request, DynamicParameters p)
    {
        var c = new List<string>();
        if (request.OwnerId.HasValue)
        {
            p.Add("userId", request.OwnerId.Value);
            c.Add("[OwnerId]=@userId");
        }
        if (request.Ids.FastAny())
        {
            p.Add("ids", request.Ids);
            c.Add("[Id] IN (" + string.Join(',', request.Ids!) + ")");
        }
        if (request.Type != null)
        {
            p.Add("type", request.Type.Value);
            c.Add("[Type]=@type");
        }
        if (request.Status != null)
        {
            p.Add("status", request.Status.Value);
            c.Add("[Status]=@status");
        }
        return SqlHelper.GetWhere(c);
    }

    public FlexibleTable Save(FlexibleTable item)
    {
        ArgumentNullException.ThrowIfNull(item);

        using var con = GetConnection();
        // The INSERT is skipped when a table with the same Name already exists for the same
        // CustomerId; in either case the id is read from select @@IDENTITY in the same batch.
        item.Id = con.ExecuteScalar<long>(
          @" INSERT INTO [dbo].[FlexibleTables]  ([Name],[CustomerId],[Description],[OwnerId],[Type],[Status]) SELECT @Name,@CustomerId,@Description,@OwnerId,@Type,@Status WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[FlexibleTables] AS c  WHERE c.[Name]=@Name and c.[CustomerId]=@CustomerId);select @@IDENTITY;",
         new
         {
             item.Name,
             item.CustomerId,
             item.Description,
             item.OwnerId,
             item.Type,
             item.Status
         });
        return item;
    }
}
