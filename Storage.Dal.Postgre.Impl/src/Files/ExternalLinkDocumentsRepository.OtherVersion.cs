/*
 * Stores external link URLs in ExternalLinks and reads them by id, or by directory through the
 * ExternalLinkDirectory join table. Save decides for each item between insert and update,
 * depending on whether its Id is zero. It hands back the same list objects it was given.
 */
using Dapper;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using System.Data;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class ExternalLinkDocumentsRepository : RepositoryBase, IExternalLinkDocumentsRepository
{
    public ExternalLinkDocumentsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public List<ExternalLinkDocuments> Save(List<ExternalLinkDocuments> externalLinks)
    {
        ArgumentNullException.ThrowIfNull(externalLinks);
        using IDbConnection connection = GetConnection();
        foreach (var externalLink in externalLinks)
        {
            // An Id of 0 marks a new link, which is inserted with a UTC creation time. The
            // generated Id is then written back into the object, and only Id is copied back. An
            // existing Id only has its Url replaced.
            if (externalLink.Id == 0)
            {
                externalLink.Id = connection.ExecuteScalar<long>("INSERT INTO public.\"ExternalLinks\" (\"Url\", \"CreatedAt\") VALUES (:Url, timezone('utc', now())) RETURNING \"Id\";", new { externalLink.Id, externalLink.Url }, commandType: CommandType.Text);
            }
            else
            {
                connection.Execute("UPDATE public.\"ExternalLinks\" SET \"Url\" = :Url WHERE \"Id\" = :Id;", new { externalLink.Id, externalLink.Url }, commandType: CommandType.Text);
            }
        }

        return externalLinks;
    }

    public List<ExternalLinkDocuments> Get(List<long> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Empty input returns an empty list without opening a connection. Ids with no row are
        // simply absent from the result.
        if (ids.Count == 0)
        {
            return new List<ExternalLinkDocuments>();
        }

        using IDbConnection connection = GetConnection();
        const string sql = "SELECT \"Id\", \"Url\", \"CreatedAt\" FROM public.\"ExternalLinks\" WHERE \"Id\" = ANY(:ids);";
        return connection.Query<ExternalLinkDocuments>(sql, new { ids = ids.ToArray() }, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Returns the links attached to the directory, or an empty list when there are none.
    /// </summary>
    public List<ExternalLinkDocuments> GetByDirectoryId(long directoryId)
    {
        using IDbConnection connection = GetConnection();
        const string sql = "SELECT el.\"Id\", el.\"Url\", el.\"CreatedAt\" " +
            "FROM public.\"ExternalLinks\" el " +
            "INNER JOIN public.\"ExternalLinkDirectory\" eld ON el.\"Id\" = eld.\"ExternalLinkId\" " +
            "WHERE eld.\"DirectoryId\" = :directoryId;";
        return connection.Query<ExternalLinkDocuments>(sql, new { directoryId }, commandType: CommandType.Text).ToList();
    }

    public void Remove(List<long> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Nothing is sent for an empty list, and ids that do not exist are ignored.
        if (ids.Count == 0)
        {
            return;
        }

        using IDbConnection connection = GetConnection();
        const string sql = "DELETE FROM public.\"ExternalLinks\" WHERE \"Id\" = ANY(:ids);";
        connection.Execute(sql, new { ids = ids.ToArray() }, commandType: CommandType.Text);
    }
}
