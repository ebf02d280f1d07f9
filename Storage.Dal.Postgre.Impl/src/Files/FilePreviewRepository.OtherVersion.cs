/*
 * Stores and reads rows in FilePreviewLinks, each pairing a file with its preview file and
 * optionally an entity id and type. Lookups send the id list as a single array parameter that SQL
 * expands with unnest. Deletion inlines the ids into an IN list. An empty list returns at once
 * without touching the database. The methods that take a session get their connection through it.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class FilePreviewRepository : RepositoryBase, IFilePreviewRepository
{
    public FilePreviewRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
    {
    }

    public void Add(PreviewFileLink item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // EntityType is passed as int? so the column receives the enum's numeric value.
        var sql =
            "INSERT INTO public.\"FilePreviewLinks\" (\"FileId\", \"PreviewFileId\", \"EntityId\", \"EntityType\") SELECT :FileId, :PreviewFileId,:EntityId,:EntityType;";

        using var connection = GetConnection();
        connection.Execute(sql, new
        {
            item.FileId,
            item.PreviewFileId,
            item.EntityId,
            EntityType = (int?)item.EntityType
        }, commandType: System.Data.CommandType.Text);
    }

    /// <summary>
    /// Returns every link for any listed file id. Dapper's Query buffers its results by default, so
    /// they remain readable after the connection is disposed.
    /// </summary>
    public IEnumerable<PreviewFileLink> GetByFileId(List<long> fileIds)
    {
        if (!fileIds.FastAny())
            return [];

        var sql =
            "SELECT \"FileId\", \"PreviewFileId\", \"EntityId\", \"EntityType\" FROM public.\"FilePreviewLinks\" WHERE \"FileId\" IN (SELECT unnest(:fileIds))";
        using var connection = GetConnection();
        return connection.Query<PreviewFileLink>(sql, new { fileIds });
    }

    public IEnumerable<PreviewFileLink> GetByEntityId(List<long> entityIds, EntityTypes entityType,
        ISessionContext session)
    {
        if (!entityIds.FastAny())
            return [];

        // The entity type is inlined as an integer literal, while the ids stay a bound array.
        var sql = "SELECT \"FileId\", \"PreviewFileId\", \"EntityId\", \"EntityType\" " +
                  "FROM public.\"FilePreviewLinks\" WHERE \"EntityId\" IN (SELECT unnest(:entityIds)) " +
                  $"and \"EntityType\" = {(int)entityType}";
        using var connection = GetConnection(session);
        return connection.Query<PreviewFileLink>(sql, new { entityIds });
    }

    /// <summary>
    /// Removes all preview links for the given entity ids of one type. When session is null, that
    /// null is passed on to GetConnection.
    /// </summary>
    public void Delete(List<long> entityIds, EntityTypes entityType, ISessionContext session = null)
    {
        if (!entityIds.FastAny())
            return;

        // Each long is written in its default text form, joined by commas.
        var entityIdsSql = string.Join(",", entityIds);
        var sql = "DELETE FROM public.\"FilePreviewLinks\" " +
                  $"WHERE \"EntityId\" IN ({entityIdsSql}) and \"EntityType\" = {(int)entityType};";
        using var connection = GetConnection(session);
        connection.Execute(sql);
    }
}
