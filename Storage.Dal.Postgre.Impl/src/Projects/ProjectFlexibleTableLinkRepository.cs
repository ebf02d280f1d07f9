/*
 * Stores links between projects and flexible tables, each with an owner, access type, position
 * (Order) and state. Every read uses the shared Select text, whose table alias is entity. The
 * request-based reads build their WHERE through GetCondition, which hides Deleted links unless the
 * request names states. Save and UpdateOrder keep a per-project ordering: they first shift every
 * link at or after the target order up by one, then write the target order.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectFlexibleTableLinkRepository : RepositoryBase, IProjectFlexibleTableLinkRepository
{
    /// <summary>
    /// Every WHERE clause appended to this text refers to the alias entity.
    /// </summary>
    private readonly string Select = @"SELECT ""Id"", ""ProjectId"", ""TableId"", ""OwnerId"", ""AccessType"", ""Order"", ""State"" FROM public.""ProjectFlexibleTableLinks"" entity";

    public ProjectFlexibleTableLinkRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public ProjectFlexibleTableLink Get(long id)
    {
        string where = "WHERE entity.\"Id\" = :id";
        string sql = this.Select + " " + where + ";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            // Returns null when no link has this id.
            return c.Query<ProjectFlexibleTableLink>(sql, new { id = id }).FirstOrDefault();
        }
    }

    /// <summary>
    /// GetByIds and GetByProjectIds build the same SQL. Which filters apply depends only on which
    /// lists in the request are filled, not on which method is called.
    /// </summary>
    public List<ProjectFlexibleTableLink> GetByIds(ProjectFlexibleTableLinkRequest request)
    {
        DynamicParameters p = new DynamicParameters();
        List<string> conditions = GetCondition(request, p);
        string where = SqlHelper.GetWhere(conditions);
        string sql = this.Select + " " + where + ";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<ProjectFlexibleTableLink>(sql, p).ToList();
        }
    }

    public IEnumerable<ProjectFlexibleTableLink> GetByProjectId(long projectId)
    {
        string where = "WHERE entity.\"ProjectId\" = :projectId";
        string sql = this.Select + " " + where + ";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            // Dapper buffers the rows by default, so the sequence is complete before the
            // connection is disposed.
            return c.Query<ProjectFlexibleTableLink>(sql, new { projectId = projectId });
        }
    }

    public List<ProjectFlexibleTableLink> GetByProjectIds(ProjectFlexibleTableLinkRequest request)
    {
        DynamicParameters p = new DynamicParameters();
        List<string> conditions = GetCondition(request, p);
        string where = SqlHelper.GetWhere(conditions);
        string sql = this.Select + " " + where + ";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<ProjectFlexibleTableLink>(sql, p).ToList();
        }
    }

    public IEnumerable<ProjectFlexibleTableLink> GetByTableId(long tableId)
    {
        string where = "WHERE entity.\"TableId\" = :tableId";
        string sql = this.Select + " " + where + ";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<ProjectFlexibleTableLink>(sql, new { tableId = tableId });
        }
    }

    public Dictionary<long, List<long>> GetProjectsGroupedByTablesIds(List<long> tableIds)
    {
        // Ids at or below zero and duplicates are dropped. If none are left, an empty dictionary
        // is returned without querying.
        long[] uniqueIds = tableIds?.Where(x => x > 0).Distinct().ToArray();
        if (uniqueIds.FastAny() == false)
        {
            return new Dictionary<long, List<long>>();
        }
        // ARRAY_AGG(DISTINCT) gives each table its unique project ids. For example, rows (5,1),
        // (5,1), (5,2) give 5 → [1, 2]. Tables with no links are absent from the result.
        const string sql = @"SELECT ""TableId"", ARRAY_AGG(DISTINCT ""ProjectId"") AS ""ProjectIds"" FROM public.""ProjectFlexibleTableLinks"" WHERE ""TableId"" = ANY(:TableIds) GROUP BY ""TableId"";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            return c.Query<(long TableId, long[] ProjectIds)>(sql, new { TableIds = uniqueIds })?.ToDictionary(x => x.TableId, x => x.ProjectIds?.ToList() ?? []) ?? [];
        }
    }

    public ProjectFlexibleTableLink Save(ProjectFlexibleTableLink item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        string whereUpdate = @"WHERE ""Id""= :Id";
        string insert = @"INSERT INTO public.""ProjectFlexibleTableLinks"" (""ProjectId"",""TableId"",""OwnerId"",""AccessType"", ""Order"") SELECT :ProjectId, :TableId, :OwnerId, :AccessType, :Order RETURNING ""Id"";";
        // OwnerId is not written by the update; Order is written by it after the shift step
        // before it.
        string update = @$"UPDATE public.""ProjectFlexibleTableLinks"" " +
            @$"SET ""ProjectId""= :ProjectId, ""TableId""= :TableId, ""AccessType""= :AccessType, ""Order""= :Order  {whereUpdate} " +
            @$"RETURNING ""Id"";";
        // AccessType is cast to int so it is stored as a number. The same object supplies the
        // parameters for both the shift statement and the insert or update.
        var obj = new { item.Id, item.ProjectId, item.TableId, item.OwnerId, AccessType = (int)item.AccessType, item.Order };
        using (System.Data.IDbConnection c = GetConnection())
        {
            if (item.Id == 0)
            {
                // An Id of 0 marks a new link. The shift UPDATE returns no rows, so ExecuteScalar
                // reads the Id returned by the INSERT. For example, with orders 0, 1, 2 and Order
                // 1, the existing links become 0, 2, 3 and the new link gets 1.
                item.Id = c.ExecuteScalar<long>(@"UPDATE public.""ProjectFlexibleTableLinks"" SET ""Order"" = ""Order"" + 1 where ""ProjectId"" = :ProjectId and ""Order"" >= :Order; " + insert, obj, commandType: System.Data.CommandType.Text);
            }
            else
            {
                // The shift also moves this link itself if its current order is at or after Order,
                // and the update then sets its order to Order.
                c.Execute(@"UPDATE public.""ProjectFlexibleTableLinks"" SET ""Order"" = ""Order"" + 1 where ""ProjectId"" = :ProjectId and ""Order"" >= :Order; " + update, obj, commandType: System.Data.CommandType.Text);
            }
        }
        // The same instance is returned; on insert, its Id has been set.
        return item;
    }

    /// <summary>
    /// Opens a gap at order in the project, then assigns that order by table id. The second
    /// statement matches the table id within that project.
    /// </summary>
    public void UpdateOrder(long projectId, long tableId, long order)
    {
        var obj = new { TableId = tableId, ProjectId = projectId, Order = order };
        using (System.Data.IDbConnection c = GetConnection())
        {
            // The gap left at the old position is not closed. For example, with A=0, B=1, C=2,
            // moving A to 2 shifts C to 3 and sets A to 2, which leaves order 0 unused.
            c.Execute(@"UPDATE public.""ProjectFlexibleTableLinks"" SET ""Order"" = ""Order"" + 1 where ""ProjectId"" = :ProjectId and ""Order"" >= :Order; UPDATE public.""ProjectFlexibleTableLinks"" set ""Order"" = :Order WHERE ""TableId""=:TableId and ""ProjectId"" = :ProjectId;", obj);
        }
    }

    public void ChangeState(long id, ProjectState state)
    {
        var obj = new { id, State = (int)state };
        using (System.Data.IDbConnection c = GetConnection())
        {
            // Only State changes; Order is left as it is.
            c.Execute(@"UPDATE public.""ProjectFlexibleTableLinks""  set ""State"" = :State WHERE ""Id""=:id ;", obj);
        }
    }

    public void ChangeState(long projectId, long tableId, ProjectState state)
    {
        var obj = new { projectId, tableId, State = (int)state };
        using (System.Data.IDbConnection c = GetConnection())
        {
            // This updates every link with this project and table pair.
            c.Execute(@"UPDATE public.""ProjectFlexibleTableLinks""  set ""State"" = :State WHERE ""ProjectId""=:projectId and ""TableId"" = :tableId;", obj);
        }
    }

    public void Delete(long id)
    {
        string where = "WHERE entity.\"Id\" = :Id";
        string sql = "DELETE FROM public.\"ProjectFlexibleTableLinks\" entity " + where + ";";
        using (System.Data.IDbConnection c = GetConnection())
        {
            // Deleting an id that does not exist changes nothing and raises no error.
            c.ExecuteScalar(sql, new { Id = id });
        }
    }

    /// <summary>
    /// Each filled list adds one condition and its array parameter, which is compared through
    /// unnest. When States is given it is the only state filter, so Deleted links can be returned.
    /// Otherwise a condition excluding Deleted is always added.
    /// </summary>
    private static List<string> GetCondition(ProjectFlexibleTableLinkRequest request, DynamicParameters p)
    {
        List<string> conditions = new List<string>();
        if (request.Ids.FastAny())
        {
            p.Add("Ids", request.Ids);
            conditions.Add("entity.\"Id\" IN (SELECT unnest(:Ids))");
        }
        if (request.ProjectIds.FastAny())
        {
            p.Add("ProjectIds", request.ProjectIds);
            conditions.Add("entity.\"ProjectId\" IN (SELECT unnest(:ProjectIds))");
        }
        if (request.TableIds.FastAny())
        {
            p.Add("TableIds", request.TableIds);
            conditions.Add("entity.\"TableId\" IN (SELECT unnest(:TableIds))");
        }
        if (request.States.FastAny())
        {
            p.Add("States", request.States.Select(x => (int)x).ToList());
            conditions.Add("entity.\"State\" in (SELECT unnest(:States))");
        }
        else
        {
            p.Add("State", (int)ProjectState.Deleted);
            conditions.Add("entity.\"State\" != :State");
        }
        return conditions;
    }
}
