/*
 * Stores and reads directory-to-parent links in the DirectoryHierarchies table, with one row per
 * DirectoryId and ParentId pair, so a directory can have several parents. Add replaces a
 * directory's whole parent set in one batch, and Remove deletes it. The GetChildren and GetParents
 * overloads follow the links one step down or up, for a single id or for a list of ids. Each
 * method opens its own connection from the base class and disposes it on return.
 */
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Files;

using Dapper;

using System.Data;

namespace Storage.Server.Dal.Impl.Files;

public sealed class DirectoryHierarchyRepository : RepositoryBase, IDirectoryHierarchyRepository
{
    public DirectoryHierarchyRepository() : base(ConstsRepositories.StorageServerConnection) { }
    public void Add(long id, List<long> parentIds)
    {
        // The DELETE runs before the INSERT in the same batch, so calling Add again replaces the
        // parent set instead of appending to it; an empty parentIds leaves the directory with no
        // parent rows.
        string sql = @"DELETE FROM [dbo].[DirectoryHierarchies] WHERE [DirectoryId]=@DirectoryId;
                INSERT INTO [dbo].[DirectoryHierarchies]
						   ([DirectoryId]
						   ,[ParentId]
						   )
					 SELECT
						   @DirectoryId
						   ,Id 
                       FROM @Ids";

        // Each parent id becomes one row with an Id column in a BigintIdsTable table-valued
        // parameter, which the INSERT reads as @Ids; for example, [3, 7] yields the rows (id, 3)
        // and (id, 7).
        var list = parentIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
        var param = new { DirectoryId = id, Ids = list };

        using var con = GetConnection();
        con.Execute(sql, param);
    }

    public void Remove(long id)
    {
        string sql = @"DELETE FROM [dbo].[DirectoryHierarchies] WHERE [DirectoryId]=@DirectoryId;";

        var param = new { DirectoryId = id };
        using var con = GetConnection();
        con.Execute(sql, param);
    }

    public List<long> GetChildren(long id)
    {
        string sql = @"SELECT [DirectoryId]  FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [ParentId]=@DirectoryId;";

        var param = new { DirectoryId = id };
        using var con = GetConnection();
        return con.Query<long>(sql, param).ToList();
    }

    public List<long> GetChildren(List<long> ids)
    {
        // An empty list would produce the text IN (), so the method returns before building the
        // query.
        if (!ids.FastAny())
        {
            return new List<long>(0);
        }

        string sql = @"SELECT [DirectoryId]  FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [ParentId] IN (" + string.Join(',', ids) + ");";

        var param = new { };
        using var con = GetConnection();
        return con.Query<long>(sql, param).ToList();
    }

    public List<long> GetParents(long id)
    {
        string sql = @"SELECT [ParentId] FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [DirectoryId]=@DirectoryId;";

        var param = new { DirectoryId = id };
        using var con = GetConnection();
        return con.Query<long>(sql, param).ToList();
    }

    public List<long> GetParents(List<long> ids)
    {
        if (!ids.FastAny())
        {
            return new List<long>(0);
        }

        string sql = @"SELECT Distinct [ParentId] FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [DirectoryId] IN (" + string.Join(',', ids) + ");";

        var param = new { };
        using var con = GetConnection();
        return con.Query<long>(sql, param).ToList();
    }

    public void UpdateParents(List<long> ids, long parentId)
    {
        if (!ids.FastAny())
        {
            return;
        }

        string sql = @"UPDATE [dbo].[DirectoryHierarchies] SET [ParentId] = @parentId WHERE [DirectoryId] IN (" + string.Join(',', ids) + ");";

        var param = new { parentId };
        using var con = GetConnection();

        con.Query(sql, param).ToList();
    }
}
