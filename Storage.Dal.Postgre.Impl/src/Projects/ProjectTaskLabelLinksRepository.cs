/*
 * Reads, inserts and deletes rows of the ProjectTaskLabelLinks table, which links labels to
 * entities of a given EntityType. Each method appends a WHERE clause from SqlHelper.GetWhere to
 * one of the base SQL constants, puts the id values straight into the SQL text, and runs it
 * through Dapper on a connection it opens and disposes itself. Save only inserts items whose Id is
 * 0 and writes the generated key back onto the same object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectTaskLabelLinksRepository(
    IConnectionProvider connectionProvider
) : RepositoryBase(
    connectionProvider, 
    ConstsRepositories.StorageServerConnection
), IProjectTaskLabelLinkRepository
{
    /// <summary>
    /// Dapper maps these columns onto ProjectTaskLabelLinkEntity by name.
    /// </summary>
    private const string SelectQuery = @"SELECT ""Id"",""EntityId"",""EntityType"",""LabelId"" FROM public.""ProjectTaskLabelLinks""";

    private const string DeleteQuery = @"DELETE FROM public.""ProjectTaskLabelLinks""";

    /// <summary>
    /// Values are bound from the anonymous object through the :Name placeholders, and Id is left
    /// out of the column list. RETURNING "Id" hands back the key the table generates, which
    /// ExecuteScalar reads.
    /// </summary>
    private const string InsertQuery = @" INSERT INTO public.""ProjectTaskLabelLinks""  (""EntityId"",""EntityType"",""LabelId"") SELECT :EntityId,:EntityType,:LabelId RETURNING ""Id"";";

    public void Delete(long id)
    {
        var where = SqlHelper.GetWhere([@$"""Id""={id}"], " AND ");
        var fullQuery = @$"{DeleteQuery} {where}";

        using var conn = GetConnection();
        conn.Execute(fullQuery, commandType: CommandType.Text);
    }

    public void Delete(IEnumerable<long> ids)
    {
        // Returning early on an empty sequence means an empty IN () list is never built.
        if (!ids.FastAny())
            return;
        
        // For example, ids [4, 9] give "Id" IN (4,9).
        var where = SqlHelper.GetWhere([@$"""Id"" IN ("+string.Join(",",ids)+")"], " AND ");
        var fullQuery = @$"{DeleteQuery} {where}";

        using var conn = GetConnection();
        conn.Execute(fullQuery, commandType: CommandType.Text);
    }

    public List<ProjectTaskLabelLinkEntity> GetByEntity(long entityId, EntityTypes type)
    {
        // The enum is compared by its integer value, and both conditions must hold.
        var where = SqlHelper.GetWhere([$@"""EntityId""={entityId}", $@"""EntityType"" = {(int)type}"], " AND ");
        var fullQuery = @$"{SelectQuery} {where}";

        using var conn = GetConnection();
        var rows = conn.Query<ProjectTaskLabelLinkEntity>(fullQuery, commandType: CommandType.Text);
        return rows.ToList();
    }

    public List<ProjectTaskLabelLinkEntity> Save(IEnumerable<ProjectTaskLabelLinkEntity> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        
        var res = new List<ProjectTaskLabelLinkEntity>();
        // An array passed in is reused rather than copied, so the input is enumerated only once.
        var itemsArray = items as ProjectTaskLabelLinkEntity[] ?? items.ToArray();

        // Empty input returns a new empty list without opening a connection.
        if (!itemsArray.FastAny())
            return itemsArray.ToList();
        foreach (var item in itemsArray)
        {
            var o = new
            {
                item.Id,
                item.LabelId,
                item.EntityId,
                item.EntityType
            };
            
            using (var conn = GetConnection())
            {
                // An item with a nonzero Id counts as already stored and is returned unchanged,
                // because no UPDATE is issued.
                if (item.Id == 0)
                {
                    item.Id = conn.ExecuteScalar<long>(InsertQuery, o, commandType: CommandType.Text);
                }
            }

            // The result keeps the input order and holds the same instances, now carrying their
            // new Ids.
            res.Add(item);
        }
        
        return res;
    }

    public ProjectTaskLabelLinkEntity Save(ProjectTaskLabelLinkEntity item)
    {
        ArgumentNullException.ThrowIfNull(item);
        
        var o = new
        {
            item.Id,
            item.LabelId,
            item.EntityId,
            item.EntityType
        };
        
        using (var conn = GetConnection())
        {
            // The rule is the same as in the batch Save: only Id 0 leads to an insert.
            if (item.Id == 0)
            {
                item.Id = conn.ExecuteScalar<long>(InsertQuery, o, commandType: CommandType.Text);
            }
        }

        return item;
    }
    
    public void DeleteByLabelId(long labelId)
    {
        // This deletes the label's links for every EntityType, not just one.
        var where = SqlHelper.GetWhere([@$"""LabelId""={labelId}"], " AND ");
        var fullQuery = @$"{DeleteQuery} {where}";

        using var conn = GetConnection();
        conn.Execute(fullQuery, commandType: CommandType.Text);
    }

    public Dictionary<long, List<long>> GetEntityIdsByLabels(List<long> labelIds, EntityTypes type)
    {
        // A null or empty list returns an empty dictionary without querying the database.
        if (labelIds == null || labelIds.Count == 0)
            return new Dictionary<long, List<long>>();

        var where = SqlHelper.GetWhere([@$"""LabelId"" IN ("+string.Join(",",labelIds)+")", $@"""EntityType"" = {(int)type}"], " AND ");
        // Finds every task carrying at least one of the given labels, then returns all labels of
        // those tasks, not only the matching ones. For example, labels [5] with a task linked to 3
        // and 5 yields {task: [3, 5]}. The outer query also filters by EntityType, so the
        // aggregated labels cover only links of the requested type for that EntityId.
        var fullQuery = $@"SELECT ""EntityId"", ARRAY_AGG(""LabelId"" ORDER BY ""LabelId"") AS ""LabelIds"" " +
                        $@"FROM public.""ProjectTaskLabelLinks"" " +
                        $@"where ""EntityType"" = {(int)type} and ""EntityId"" in ( " +
                        $@"select distinct ""EntityId"" from public.""ProjectTaskLabelLinks"" {where}) " +
                        $@"GROUP BY ""EntityId"";";

        using var conn = GetConnection();
        var rows = conn.Query<(long, long[])>(fullQuery, commandType: CommandType.Text);

        // Tuple elements bind by column position, so the first is EntityId and the second is the
        // LabelIds array. GROUP BY gives one row per EntityId, so ToDictionary meets no duplicate
        // keys. A null array becomes an empty list.
        return rows.ToDictionary(x => x.Item1, x => x.Item2?.ToList() ?? new List<long>());
    }
}
