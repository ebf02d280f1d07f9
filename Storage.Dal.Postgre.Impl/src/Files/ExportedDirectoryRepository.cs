/*
 * Keeps a mapping from a source directory id to a target id in ExportedDirectories. Save adds a
 * row only when its FromId is not yet mapped, while the other methods read or remove rows by
 * FromId.
 */
using Dapper;
using Storage.Dal.Postgre.Impl.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System.Data;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class ExportedDirectoryRepository : RepositoryBase, IExportedDirectoryRepository
{
    public ExportedDirectoryRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public void Save(List<ExportedDocumentOrDirectory> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        using IDbConnection Connection = GetConnection();

        string sSql = "INSERT INTO public.\"ExportedDirectories\" (\"FromId\" ,\"ToId\") " +
            " SELECT  :FromId ,:ToId WHERE Not exists(SELECT \"FromId\" FROM public.\"ExportedDirectories\" d " +
            " WHERE d.\"FromId\"=:FromId);";

        // Each item runs as its own statement without a shared transaction. An item whose FromId
        // is already present, including one repeated earlier in the same list, is skipped, so the
        // first mapping stored wins.
        foreach (ExportedDocumentOrDirectory item in items)
        {
            Connection.Execute(sSql, new { item.FromId, item.ToId}, commandType: CommandType.Text);
        }
    }

    public ExportedDocumentOrDirectory GetByFromId(long id)
    {
        string sSql = "SELECT \"ToId\",\"FromId\" FROM public.\"ExportedDirectories\" d " +
            " WHERE d.\"FromId\"=:FromId;";
        using IDbConnection Connection = GetConnection();
        DynamicParameters param = new DynamicParameters();
        param.Add(":FromId", id);
        // Returns null when no mapping exists. If several rows share a FromId, the first one
        // returned is used.
        ExportedDocumentOrDirectory? directory = Connection.Query<ExportedDocumentOrDirectory>(sSql, param,
        commandType: CommandType.Text).FirstOrDefault();
        return directory;
    }

    public void DeleteByFrom(long id)
    {
        string sSql = "DELETE FROM public.\"ExportedDirectories\" " +
            " WHERE  \"FromId\"=:FromId;";
        using IDbConnection Connection = GetConnection();
        Connection.Execute(sSql, new {FromId = id }, commandType: CommandType.Text);
    }
}
