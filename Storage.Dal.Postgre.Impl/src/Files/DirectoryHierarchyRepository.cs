/*
 * Stores and queries links between directories and their parents in a PostgreSQL table through
 * Dapper, one row per directory and parent pair. Add replaces a directory's whole set of parents
 * inside one transaction. The other methods read the children or parents of one or many ids,
 * delete a directory's rows, or point many directories at one parent. Each method that reaches the
 * database opens its own connection from the provider given to the constructor, so calls share no
 * state beyond the table.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class DirectoryHierarchyRepository : RepositoryBase, IDirectoryHierarchyRepository
{
    public DirectoryHierarchyRepository(IConnectionProvider connectionProvider) : base(
        connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// An empty parentIds returns before any database work, so existing parent rows stay as they
    /// are rather than being cleared. For example, id 7 with parents [3,5] builds two INSERTs bound
    /// to :ParentId0=3 and :ParentId1=5, both sharing :DirectoryId=7.
    /// </summary>
    public void Add(long id, List<long> parentIds)
    {
        ArgumentNullException.ThrowIfNull(parentIds);

        if (!parentIds.FastAny())
            return;

        var insertSqls = new List<string>(parentIds.Count);
        var parameters = new DynamicParameters();
        parameters.Add("DirectoryId", id);

        for (var i = 0; i < parentIds.Count; i++)
        {
            var parentId = parentIds[i];
            insertSqls.Add(
                $"INSERT INTO public.\"DirectoryHierarchies\" (\"DirectoryId\" ,\"ParentId\" )   " +
                $"SELECT :DirectoryId,:ParentId{i}");
            parameters.Add($"ParentId{i}", parentId);
        }

        using var con = GetConnection();
        using var cons = con.BeginTransaction();
        var dbTransaction = cons as System.Data.Common.DbTransaction;
        // The transaction-scoped advisory lock, keyed on a hash of the directory id, makes
        // concurrent Add calls for the same directory wait until the holder commits or rolls back,
        // so their delete and insert steps cannot interleave.
        con.Execute(
            "SELECT pg_advisory_xact_lock(hashtextextended('DirectoryHierarchyRepository.Add:' || CAST(:DirectoryId AS text), 0));",
            parameters, dbTransaction);
        // Deleting first makes Add a full replacement of the parent set; a duplicate id in
        // parentIds still gets its own INSERT.
        con.Execute($"DELETE FROM public.\"DirectoryHierarchies\" WHERE \"DirectoryId\"=:DirectoryId;",
            parameters, dbTransaction, commandType: CommandType.Text);
        // The INSERTs run as one semicolon-joined batch that shares the single parameter set.
        var insertSql = string.Join(";", insertSqls);
        con.Execute(insertSql, parameters, dbTransaction, commandType: CommandType.Text);
        cons.Commit();
    }

    public void Remove(long id)
    {
        var myParameters = new
        {
            DirectoryId = id
        };
        using var con = GetConnection();
        con.Execute(
            "DELETE FROM public.\"DirectoryHierarchies\" WHERE \"DirectoryId\"=:DirectoryId;",
            myParameters, commandType: CommandType.Text);
    }

    /// <summary>
    /// Returns only direct children, meaning rows whose parent is id, one level deep.
    /// </summary>
    public List<long> GetChildren(long id)
    {
        var myParameters = new
        {
            DirectoryId = id
        };
        using var con = GetConnection();
        var result = con.Query<long>(
            "SELECT \"DirectoryId\" " +
                " FROM public.\"DirectoryHierarchies\" " +
            " WHERE \"ParentId\"=:DirectoryId;", myParameters, commandType: CommandType.Text).ToList();
        return result;
    }

    public List<long> GetChildren(List<long> ids)
    {
        if (!ids.FastAny())
        {
            return new List<long>(0);
        }

        // The long ids are written straight into the IN list, so [4,9] yields IN (4,9); the
        // results are not de-duplicated.
        var sql = "SELECT \"DirectoryId\" "
            + " FROM public.\"DirectoryHierarchies\" "
            + " WHERE \"ParentId\" IN (" + string.Join(",", ids) + ");";
        using var con = GetConnection();
        var result = con.Query<long>(sql, commandType: CommandType.Text).ToList();
        return result;
    }

    public List<long> GetParents(long id)
    {
        var myParameters = new
        {
            DirectoryId = id
        };
        using var con = GetConnection();
        var result = con.Query<long>("SELECT \"ParentId\""
                                     + " FROM public.\"DirectoryHierarchies\" "
                                     + " WHERE \"DirectoryId\"=:DirectoryId;",
            myParameters, commandType: CommandType.Text).ToList();
        return result;
    }

    public List<long> GetParents(List<long> ids)
    {
        if (!ids.FastAny())
        {
            return new List<long>(0);
        }

        var join =
            string.Join(",", ids);
        // DISTINCT turns a parent shared by several listed directories into one entry.
        var sql = "SELECT Distinct \"ParentId\""
            + " FROM public.\"DirectoryHierarchies\" "
            + " WHERE \"DirectoryId\" IN (" + join + ");";
        using var con = GetConnection();
        var result = con
            .Query<long>(sql, commandType: CommandType.Text)
            .ToList();
        return result;
    }

    public void UpdateParents(List<long> ids, long parentId)
    {
        if (!ids.FastAny())
        {
            return;
        }

        // Every existing row of each listed directory gets the same parentId; directories that
        // have no rows gain none.
        var sql = "UPDATE public.\"DirectoryHierarchies\" SET \"ParentId\" = @parentId"
            + " WHERE \"DirectoryId\" IN (" + string.Join(",", ids) + ");";
        using var con = GetConnection();
        var my = new
        {
            parentId = parentId
        };
        con.Execute(sql, my, commandType: CommandType.Text);
    }
}
